// Drives src/Web/index.html in Debian's chromium behind the bootstrap script of src/MainWindow.cs,
// with a stand-in for window.chrome.webview that records what the page posts and delivers the
// native side's replies as message events.
import { test, before, after } from 'node:test';
import assert from 'node:assert/strict';
import { readFileSync } from 'node:fs';
import { chromium } from 'playwright-core';

const mainWindow = readFileSync(new URL('../src/MainWindow.cs', import.meta.url), 'utf8');
const publicUrl = JSON.parse(mainWindow.match(/const string PublicUrl = (".*");/)[1]);
const handlers = JSON.parse(`[${mainWindow.match(/var handlers = new\[\] \{ (.*) \};/)[1]}]`);
const template = mainWindow.match(/string BootstrapScript\(\) \{[\s\S]*?\$\$"""\n([\s\S]*?)\n\s*""";/)[1];

// The script MainWindow builds, its {{…}} values filled in as it fills them.
const bootstrap = (language, state) => {
  const values = {
    'JsonSerializer.Serialize(PublicUrl)': publicUrl,
    'JsonSerializer.Serialize(language)': language,
    'JsonSerializer.Serialize(encodedState)': state ? Buffer.from(JSON.stringify(state)).toString('base64') : '',
    'JsonSerializer.Serialize(handlers)': handlers
  };
  return template.replace(/\{\{(.*?)\}\}/g, (_, expression) => JSON.stringify(values[expression] ?? assert.fail(expression)));
};

const webview = () => {
  const listeners = [];
  window.posted = [];
  window.chrome = { webview: {
    postMessage: message => window.posted.push(JSON.parse(JSON.stringify(message))),
    addEventListener: (type, listener) => listeners.push(listener)
  } };
  window.reply = data => listeners.forEach(listener => listener({ data }));
};

// What MainWindow.cs reads of each handler's body: strings, and revision as a whole number.
const strings = (...keys) => body => keys.every(key => typeof body[key] === 'string');
const readable = {
  rastroState: body => strings('serialized')(body) && Number.isInteger(body.revision) && JSON.parse(body.serialized).revision === body.revision,
  rastroSaveAs: strings('noteId', 'filename', 'content'),
  rastroExport: strings('filename', 'content'),
  rastroClipboard: strings('text', 'successMessage', 'requestId'),
  rastroLanguage: body => ['pt', 'en', 'es'].includes(body),
  rastroFolders: body => strings('action')(body) && ['undefined', 'string'].includes(typeof body.path)
};

let browser;
before(async () => { browser = await chromium.launch({ executablePath: '/usr/bin/chromium' }); });
after(() => browser.close());

const open = async ({ language = 'pt', state } = {}) => {
  const page = await browser.newPage();
  await page.addInitScript(webview);
  await page.addInitScript(bootstrap(language, state));
  await page.goto(new URL('../src/Web/index.html', import.meta.url).href);
  return page;
};
// A call the native side makes, and a reply it posts.
const call = (page, name, ...args) => page.evaluate(([name, args]) => window[name](...args), [name, args]);
const reply = (page, data) => page.evaluate(data => window.reply(data), data);
const posts = async (page, handler) => {
  const bodies = await page.evaluate(name => window.posted.filter(message => message.handler === name).map(message => message.body), handler);
  bodies.forEach(body => assert.ok(readable[handler](body), `${handler} ${JSON.stringify(body)}`));
  return bodies;
};
// The state last posted, once the debounced save has gone out.
const saved = async page => {
  await page.waitForTimeout(600);
  const body = (await posts(page, 'rastroState')).at(-1);
  return { revision: body.revision, ...JSON.parse(body.serialized) };
};
const tabs = page => page.locator('.tab').allTextContents();
const editorText = page => page.inputValue('#editor');
const toast = page => page.locator('#toast').textContent();
const note = (id, content, updatedAt = 1) => ({ id, name: '', path: '', content, format: 'plain', updatedAt });
const threeNotes = { revision: 41, notes: [note('a', 'Alpha\nfirst', 3), note('b', 'Beta'), note('c', 'Gamma', 2)], openTabs: ['a', 'b', 'c'], activeId: 'a', closedTabs: [], wrap: true };

test('a first start opens one empty note, labelled in the native language', async () => {
  const page = await open({ language: 'en' });
  assert.deepEqual(await tabs(page), ['New note']);
  assert.equal(await page.textContent('#exportButton'), 'Export');
  const state = await saved(page);
  assert.deepEqual(state.openTabs, [state.notes[0].id]);
});

test('a restored state comes back, and typing saves it with a higher revision', async () => {
  const page = await open({ state: { ...threeNotes, openTabs: ['a', 'b'], activeId: 'b', closedTabs: ['c'], wrap: false } });
  assert.deepEqual(await tabs(page), ['Alpha', 'Beta']);
  assert.equal(await page.getAttribute('#editor', 'wrap'), 'off');
  await page.type('#editor', ' two');
  const state = await saved(page);
  assert.ok(state.revision > 41);
  assert.deepEqual([state.notes[1].content, state.activeId, state.closedTabs, state.wrap], ['Beta two', 'b', ['c'], false]);
});

test('new notes, opened files, and a failed save', async () => {
  const page = await open();
  await page.click('#focusTabNew');
  assert.equal(await page.evaluate(() => document.activeElement.id), 'editor');
  const file = (name, content) => ({ name, path: `C:\\notas\\${name}`, content, format: 'plain', byteCount: content.length });
  await reply(page, { type: 'openFiles', files: [file('a.md', 'one'), file('b.txt', 'two')] });
  assert.deepEqual(await tabs(page), ['Nova nota', 'Nova nota', 'a.md', 'b.txt']);
  assert.equal(await editorText(page), 'two');
  await reply(page, { type: 'openFiles', files: [file('a.md', 'changed')] });
  assert.equal((await tabs(page)).length, 4);
  assert.equal(await editorText(page), 'changed');
  await reply(page, { type: 'saveFinished', success: false, revision: 9 });
  assert.equal(await toast(page), 'Não foi possível salvar as notas.');
});

test('closing hands over the state at once and locks the editor until it is cancelled', async () => {
  const page = await open({ state: threeNotes });
  await page.type('#editor', 'kept');
  const { revision } = await saved(page);
  const result = await call(page, 'rastroPrepareForTermination');
  assert.ok(readable.rastroState(result) && result.revision > revision);
  assert.equal(JSON.parse(result.serialized).notes[0].content, 'Alpha\nfirstkept');
  assert.equal(await page.evaluate(() => document.querySelector('#editor').readOnly), true);
  await call(page, 'rastroTerminationDidCancel');
  await page.type('#editor', '!');
  assert.equal(await editorText(page), 'Alpha\nfirstkept!');
});

test('save as, export and copy post the active note and show the replies', async () => {
  const page = await open({ state: threeNotes });
  await call(page, 'rastroSaveAsCurrentNote');
  assert.deepEqual(await posts(page, 'rastroSaveAs'), [{ noteId: 'a', filename: 'Alpha.md', content: 'Alpha\nfirst' }]);
  await reply(page, { type: 'saveAsFinished', success: true, noteId: 'a', filename: 'alpha.txt', message: 'Arquivo salvo' });
  assert.deepEqual([(await tabs(page))[0], await toast(page)], ['alpha.txt', 'Arquivo salvo']);
  assert.equal((await saved(page)).notes[0].name, 'alpha.txt');
  await page.click('#exportButton');
  assert.deepEqual(await posts(page, 'rastroExport'), [{ filename: 'alpha.txt', content: 'Alpha\nfirst' }]);
  await reply(page, { type: 'exportFinished', success: false, message: 'Exportação cancelada' });
  assert.equal(await toast(page), 'Exportação cancelada');
  await page.click('#copyButton');
  assert.deepEqual((await posts(page, 'rastroClipboard')).map(body => [body.text, body.successMessage]), [['Alpha\nfirst', 'Texto copiado']]);
  await reply(page, { type: 'clipboardFinished', success: false, message: 'Não foi possível copiar', requestId: '1' });
  assert.equal(await toast(page), 'Não foi possível copiar');
});

test('printing shows only the active note, until it is finished', async () => {
  const page = await open({ state: threeNotes });
  await call(page, 'rastroPreparePrint');
  await page.emulateMedia({ media: 'print' });
  assert.equal(await page.locator('#printArea').innerText(), 'Alpha\nfirst');
  assert.equal(await page.isVisible('#editor'), false);
  await call(page, 'rastroFinishPrint');
  assert.equal(await page.textContent('#printArea'), '');
});

test('find wraps around and reports no match; replacements, undo and redo', async () => {
  const page = await open();
  await page.type('#editor', 'uma casa, outra Casa');
  const selection = () => page.evaluate(() => [document.querySelector('#editor').selectionStart, document.querySelector('#editor').selectionEnd]);
  await call(page, 'rastroOpenFind');
  assert.equal(await page.isVisible('#replaceInput'), false);
  await page.keyboard.type('CASA');
  await page.keyboard.press('Enter');
  assert.deepEqual(await selection(), [4, 8]);
  await page.click('#findNextButton');
  assert.deepEqual(await selection(), [16, 20]);
  await page.press('#findInput', 'Enter');
  assert.deepEqual(await selection(), [4, 8]);
  await page.fill('#findInput', 'zebra');
  await page.press('#findInput', 'Enter');
  assert.equal(await toast(page), 'Nenhum resultado encontrado.');
  await call(page, 'rastroOpenReplace');
  await page.fill('#findInput', 'casa');
  await page.fill('#replaceInput', 'vila');
  await page.click('#replaceButton');
  assert.equal(await editorText(page), 'uma vila, outra Casa');
  assert.deepEqual(await selection(), [16, 20]);
  await call(page, 'rastroUndo');
  assert.equal(await editorText(page), 'uma casa, outra Casa');
  await page.click('#replaceAllButton');
  assert.equal(await editorText(page), 'uma vila, outra vila');
  await call(page, 'rastroUndo');
  assert.equal(await editorText(page), 'uma casa, outra Casa');
  await call(page, 'rastroRedo');
  assert.equal(await editorText(page), 'uma vila, outra vila');
  await page.keyboard.press('Escape');
  assert.equal(await page.isVisible('#findBar'), false);
});

test('line wrap, and the history search over open and closed notes', async () => {
  const page = await open({ state: { ...threeNotes, openTabs: ['a', 'b'], closedTabs: ['c'] } });
  await page.fill('#editor', 'word '.repeat(400));
  const scrolls = () => page.evaluate(() => document.querySelector('#editor').scrollWidth > document.querySelector('#editor').clientWidth);
  assert.equal(await scrolls(), false);
  await call(page, 'rastroToggleLineWrap');
  assert.equal(await scrolls(), true);
  assert.equal((await saved(page)).wrap, false);
  await call(page, 'rastroOpenHistorySearch');
  assert.deepEqual((await page.locator('#panelBody li').allTextContents()).slice(1), ['Gamma', 'Beta']);
  await page.keyboard.type('gam');
  assert.deepEqual(await page.locator('#panelBody li').allTextContents(), ['Gamma']);
  await page.click('#panelBody li');
  assert.deepEqual([(await tabs(page)).slice(1), await editorText(page)], [['Beta', 'Gamma'], 'Gamma']);
  assert.deepEqual((await saved(page)).closedTabs, []);
});

test('tabs: switching, the overview, closing and reopening', async () => {
  const page = await open({ state: threeNotes });
  await call(page, 'rastroSwitchOpenTab', -1);
  assert.equal(await editorText(page), 'Gamma');
  await call(page, 'rastroSwitchOpenTab', 1);
  assert.equal(await editorText(page), 'Alpha\nfirst');
  await call(page, 'rastroShowTabOverview');
  assert.deepEqual(await page.locator('#panelBody li').allTextContents(), ['Alpha', 'Beta', 'Gamma']);
  await page.click('#panelBody li >> text=Beta');
  assert.deepEqual([await page.isVisible('#overlay'), await editorText(page)], [false, 'Beta']);
  await call(page, 'rastroCloseCurrentTab');
  assert.deepEqual(await tabs(page), ['Alpha', 'Gamma']);
  const state = await saved(page);
  assert.deepEqual([state.notes.length, state.closedTabs], [3, ['b']]);
  await call(page, 'rastroReopenClosedTab');
  assert.deepEqual(await tabs(page), ['Alpha', 'Gamma', 'Beta']);
  await call(page, 'rastroReopenClosedTab');
  assert.equal(await toast(page), 'Nenhuma aba fechada para reabrir.');
  await page.evaluate(() => [1, 2, 3].forEach(() => window.rastroCloseCurrentTab()));
  assert.deepEqual([await tabs(page), await editorText(page)], [['Nova nota'], '']);
});

test('the shortcut guide links to the public site, and Esc closes it', async () => {
  const page = await open();
  await call(page, 'rastroOpenShortcutGuide');
  assert.ok((await page.locator('#panelBody dt').allTextContents()).includes('Ctrl+Z'));
  const link = page.locator('#panelBody a');
  assert.deepEqual([await link.getAttribute('href'), await link.getAttribute('target')], [publicUrl, '_blank']);
  await page.keyboard.press('Escape');
  assert.equal(await page.isVisible('#overlay'), false);
});

test('the language choice relabels the page and is posted; native toasts show as they come', async () => {
  const page = await open();
  await page.selectOption('#language', 'es');
  assert.deepEqual(await posts(page, 'rastroLanguage'), ['es']);
  assert.deepEqual(await tabs(page), ['Nueva nota']);
  assert.equal(await page.getAttribute('#findInput', 'placeholder'), 'Buscar');
  await reply(page, { type: 'toast', message: 'Olá' });
  assert.equal(await toast(page), 'Olá');
});

test('the folder panel draws the roots, lists a folder and opens a file as a note', async () => {
  const page = await open();
  const entry = (path, isDirectory) => ({ name: path.split('\\').at(-1), path, isDirectory, extension: isDirectory ? '' : 'md' });
  const folderButton = name => page.locator('#folderTree').getByText(name, { exact: true });
  await call(page, 'rastroToggleFolderExplorer');
  await reply(page, { type: 'folderRoots', roots: [entry('C:\\Proj', true)] });
  await page.click('#addFolderButton');
  await folderButton('Proj').click();
  await reply(page, { type: 'folderChildren', path: 'C:\\Proj', children: [entry('C:\\Proj\\docs', true), entry('C:\\Proj\\a.md', false)] });
  assert.deepEqual(await page.locator('#folderTree li li').allTextContents(), ['docs', 'a.md']);
  await folderButton('a.md').click();
  assert.deepEqual(await posts(page, 'rastroFolders'), [{ action: 'load' }, { action: 'add' }, { action: 'list', path: 'C:\\Proj' }, { action: 'open', path: 'C:\\Proj\\a.md' }]);
  await reply(page, { type: 'openFiles', files: [{ name: 'a.md', path: 'C:\\Proj\\a.md', content: 'Oi', format: 'markdown', byteCount: 2 }] });
  assert.deepEqual([await tabs(page), await editorText(page)], [['Nova nota', 'a.md'], 'Oi']);
  await folderButton('Proj').click();
  assert.equal(await page.locator('#folderTree li li').count(), 0);
  await call(page, 'rastroToggleFolderExplorer');
  assert.equal(await page.isVisible('#folderPanel'), false);
  await call(page, 'rastroAddProjectFolder');
  assert.equal(await page.isVisible('#folderPanel'), true);
  assert.deepEqual((await posts(page, 'rastroFolders')).at(-1), { action: 'add' });
});
