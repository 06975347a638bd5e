// Rastro's local page: notes in tabs, kept by the native side of MainWindow.cs through the
// handlers and functions its bootstrap script sets up.
(() => {
  const labels = {
    pt: {
      newNote: 'Nova nota', export: 'Exportar', copy: 'Copiar', copied: 'Texto copiado', addFolder: 'Adicionar pasta',
      find: 'Localizar', replaceWith: 'Substituir por', next: 'Próximo', replace: 'Substituir', replaceAll: 'Substituir tudo',
      close: 'Fechar', noMatch: 'Nenhum resultado encontrado.', saveFailed: 'Não foi possível salvar as notas.',
      noClosedTab: 'Nenhuma aba fechada para reabrir.', allTabs: 'Todas as abas', history: 'Histórico',
      searchNotes: 'Buscar nas notas', shortcuts: 'Atalhos', undo: 'Desfazer', redo: 'Refazer', selectAll: 'Selecionar tudo',
      cut: 'Recortar', paste: 'Colar', enterKey: 'Na busca, vai ao próximo resultado', escKey: 'Fecha o painel ou a barra aberta',
      altKey: 'Com a letra sublinhada de um menu, abre esse menu', website: 'Site do Rastro'
    },
    en: {
      newNote: 'New note', export: 'Export', copy: 'Copy', copied: 'Text copied', addFolder: 'Add folder',
      find: 'Find', replaceWith: 'Replace with', next: 'Next', replace: 'Replace', replaceAll: 'Replace all',
      close: 'Close', noMatch: 'No match found.', saveFailed: 'The notes could not be saved.',
      noClosedTab: 'No closed tab to reopen.', allTabs: 'All tabs', history: 'History',
      searchNotes: 'Search the notes', shortcuts: 'Shortcuts', undo: 'Undo', redo: 'Redo', selectAll: 'Select all',
      cut: 'Cut', paste: 'Paste', enterKey: 'In find, goes to the next match', escKey: 'Closes the open panel or bar',
      altKey: 'With the underlined letter of a menu, opens that menu', website: 'Rastro website'
    },
    es: {
      newNote: 'Nueva nota', export: 'Exportar', copy: 'Copiar', copied: 'Texto copiado', addFolder: 'Añadir carpeta',
      find: 'Buscar', replaceWith: 'Reemplazar con', next: 'Siguiente', replace: 'Reemplazar', replaceAll: 'Reemplazar todo',
      close: 'Cerrar', noMatch: 'No se encontró ningún resultado.', saveFailed: 'No se pudieron guardar las notas.',
      noClosedTab: 'No hay pestañas cerradas para reabrir.', allTabs: 'Todas las pestañas', history: 'Historial',
      searchNotes: 'Buscar en las notas', shortcuts: 'Atajos', undo: 'Deshacer', redo: 'Rehacer', selectAll: 'Seleccionar todo',
      cut: 'Cortar', paste: 'Pegar', enterKey: 'En la búsqueda, va al siguiente resultado', escKey: 'Cierra el panel o la barra abierta',
      altKey: 'Con la letra subrayada de un menú, abre ese menú', website: 'Sitio de Rastro'
    }
  };
  const $ = selector => document.querySelector(selector);
  const element = (tag, properties = {}, ...children) => {
    const node = Object.assign(document.createElement(tag), properties);
    node.append(...children);
    return node;
  };
  const editor = $('#editor');
  const findBar = $('#findBar');
  const findInput = $('#findInput');
  const replaceInput = $('#replaceInput');
  const overlay = $('#overlay');
  let language = labels[window.__RASTRO_NATIVE_LANGUAGE__] ? window.__RASTRO_NATIVE_LANGUAGE__ : 'pt';
  const t = key => labels[language][key];
  // Outside the program there are no handlers, and nothing is posted.
  const post = (handler, body) => window.webkit?.messageHandlers?.[handler]?.postMessage(body);

  // The state is restored from what the page last saved; ids that name no note are dropped.
  const saved = window.__RASTRO_NATIVE_STATE__ || {};
  const state = {
    revision: Number(saved.revision) || 0,
    notes: Array.isArray(saved.notes) ? saved.notes : [],
    openTabs: [],
    activeId: null,
    closedTabs: [],
    wrap: saved.wrap !== false
  };
  const noteById = id => state.notes.find(note => note.id === id);
  state.openTabs = (saved.openTabs || []).filter(noteById);
  state.closedTabs = (saved.closedTabs || []).filter(noteById);
  state.activeId = state.openTabs.includes(saved.activeId) ? saved.activeId : state.openTabs.at(-1) ?? null;
  const activeNote = () => noteById(state.activeId);
  const title = note => note.name || note.content.split('\n').map(line => line.trim()).find(Boolean) || t('newNote');
  const filename = note => note.name || `${title(note)}.md`;

  // Every change bumps the revision; the state is posted shortly after the last change.
  let saveTimer = 0;
  const changed = () => {
    state.revision += 1;
    clearTimeout(saveTimer);
    saveTimer = setTimeout(() => post('rastroState', { serialized: JSON.stringify(state), revision: state.revision }), 300);
  };

  let toastTimer = 0;
  const toast = message => {
    $('#toast').textContent = message;
    $('#toast').hidden = false;
    clearTimeout(toastTimer);
    toastTimer = setTimeout(() => { $('#toast').hidden = true; }, 4000);
  };

  // The editor's text is replaced only when another note is shown or the note changed elsewhere.
  let shownId = null;
  const render = () => {
    $('#tabs').replaceChildren(...state.openTabs.map(id => element('button', {
      className: id === state.activeId ? 'tab active' : 'tab',
      textContent: title(noteById(id)),
      onclick: () => openTab(id)
    })));
    const note = activeNote();
    if (shownId !== note.id || editor.value !== note.content) editor.value = note.content;
    shownId = note.id;
    editor.wrap = state.wrap ? 'soft' : 'off';
  };
  const openTab = id => {
    state.closedTabs = state.closedTabs.filter(closed => closed !== id);
    if (!state.openTabs.includes(id)) state.openTabs.push(id);
    state.activeId = id;
    render();
    editor.focus();
    changed();
  };
  const newNote = (fields = {}) => {
    const note = { id: Date.now().toString(36) + Math.random().toString(36).slice(2, 8), name: '', path: '', content: '', format: 'plain', updatedAt: Date.now(), ...fields };
    state.notes.push(note);
    openTab(note.id);
  };
  editor.addEventListener('input', () => {
    Object.assign(activeNote(), { content: editor.value, updatedAt: Date.now() });
    render();
    changed();
  });
  $('#focusTabNew').onclick = () => newNote();

  // A file whose path a note already holds refreshes that note; the last file ends up active.
  window.rastroOpenNativeFiles = files => files.forEach(({ name, path, content, format }) => {
    const note = state.notes.find(candidate => candidate.path && candidate.path === path);
    if (!note) return newNote({ name, path, content, format });
    Object.assign(note, { name, content, format, updatedAt: Date.now() });
    openTab(note.id);
  });
  window.rastroNativeSaveDidFinish = success => { if (!success) toast(t('saveFailed')); };
  window.rastroPrepareForTermination = () => {
    clearTimeout(saveTimer);
    state.revision += 1;
    editor.readOnly = true;
    return { serialized: JSON.stringify(state), revision: state.revision };
  };
  window.rastroTerminationDidCancel = () => { editor.readOnly = false; };

  window.rastroSaveAsCurrentNote = () => {
    const note = activeNote();
    post('rastroSaveAs', { noteId: note.id, filename: filename(note), content: note.content });
  };
  window.rastroNativeSaveAsDidFinish = (success, noteId, name, message) => {
    if (success && noteById(noteId)) {
      noteById(noteId).name = name;
      render();
      changed();
    }
    toast(message);
  };
  $('#exportButton').onclick = () => post('rastroExport', { filename: filename(activeNote()), content: activeNote().content });
  let clipboardRequests = 0;
  $('#copyButton').onclick = () => post('rastroClipboard', { text: activeNote().content, successMessage: t('copied'), requestId: String(++clipboardRequests) });
  window.rastroNativeExportDidFinish = (success, message) => toast(message);
  window.rastroNativeClipboardDidFinish = (success, message) => toast(message);
  window.rastroShowToast = toast;
  window.rastroPreparePrint = () => { $('#printArea').textContent = activeNote().content; };
  window.rastroFinishPrint = () => { $('#printArea').textContent = ''; };

  window.rastroUndo = () => { editor.focus(); document.execCommand('undo'); };
  window.rastroRedo = () => { editor.focus(); document.execCommand('redo'); };

  // The find field is matched literally and ignoring case. A global pattern that fails resets
  // lastIndex to 0, so the second exec wraps the search to the start.
  const pattern = () => new RegExp(findInput.value.replace(/[.*+?^${}()|[\]\\]/g, '\\$&'), 'gi');
  const findNext = () => {
    const search = pattern();
    search.lastIndex = editor.selectionEnd;
    const match = findInput.value && (search.exec(editor.value) || search.exec(editor.value));
    if (!match) return toast(t('noMatch'));
    editor.focus();
    editor.setSelectionRange(match.index, match.index + match[0].length);
  };
  // Replacements go through insertText, so the editor's Undo takes them back.
  const insertText = text => {
    editor.focus();
    document.execCommand('insertText', false, text);
  };
  const replaceNext = () => {
    const selected = editor.value.slice(editor.selectionStart, editor.selectionEnd);
    if (findInput.value && selected.toLowerCase() === findInput.value.toLowerCase()) insertText(replaceInput.value);
    findNext();
  };
  const replaceAll = () => {
    if (!findInput.value || !pattern().test(editor.value)) return toast(t('noMatch'));
    const replaced = editor.value.replace(pattern(), () => replaceInput.value);
    editor.select();
    insertText(replaced);
  };
  const openFind = replacing => {
    findBar.hidden = false;
    $('#replaceFields').hidden = !replacing;
    findInput.focus();
    findInput.select();
  };
  window.rastroOpenFind = () => openFind(false);
  window.rastroOpenReplace = () => openFind(true);
  $('#findNextButton').onclick = findNext;
  $('#replaceButton').onclick = replaceNext;
  $('#replaceAllButton').onclick = replaceAll;
  $('#findClose').onclick = () => { findBar.hidden = true; editor.focus(); };
  // Enter's own keystroke is stopped, or it would follow the focus into the editor.
  findInput.addEventListener('keydown', event => {
    if (event.key !== 'Enter') return;
    event.preventDefault();
    findNext();
  });

  window.rastroToggleLineWrap = () => {
    state.wrap = !state.wrap;
    render();
    changed();
  };
  window.rastroSwitchOpenTab = step => {
    const count = state.openTabs.length;
    openTab(state.openTabs[(state.openTabs.indexOf(state.activeId) + step + count) % count]);
  };
  // A closed tab's note stays in the state, and its id goes on the closed list.
  window.rastroCloseCurrentTab = () => {
    const index = state.openTabs.indexOf(state.activeId);
    state.closedTabs.push(state.activeId);
    state.openTabs.splice(index, 1);
    if (!state.openTabs.length) return newNote();
    openTab(state.openTabs[Math.min(index, state.openTabs.length - 1)]);
  };
  window.rastroReopenClosedTab = () => state.closedTabs.length ? openTab(state.closedTabs.at(-1)) : toast(t('noClosedTab'));

  const showPanel = (heading, ...content) => {
    $('#panelTitle').textContent = heading;
    $('#panelBody').replaceChildren(...content);
    overlay.hidden = false;
  };
  const closePanel = () => { overlay.hidden = true; };
  $('#panelClose').onclick = closePanel;
  const noteList = notes => element('ul', {}, ...notes.map(note => element('li', {}, element('button', {
    textContent: title(note),
    onclick: () => { closePanel(); openTab(note.id); }
  }))));
  window.rastroShowTabOverview = () => showPanel(t('allTabs'), noteList(state.openTabs.map(noteById)));
  // Every note, open or closed, whose title or text holds the query, newest first.
  window.rastroOpenHistorySearch = () => {
    const results = element('div');
    const search = element('input', { type: 'search', placeholder: t('searchNotes') });
    search.oninput = () => {
      const query = search.value.trim().toLowerCase();
      const notes = state.notes.filter(note => `${title(note)}\n${note.content}`.toLowerCase().includes(query));
      results.replaceChildren(noteList(notes.sort((a, b) => b.updatedAt - a.updatedAt)));
    };
    search.oninput();
    showPanel(t('history'), search, results);
    search.focus();
  };
  const shortcuts = [['Ctrl+Z', 'undo'], ['Ctrl+Y', 'redo'], ['Ctrl+A', 'selectAll'], ['Ctrl+C', 'copy'], ['Ctrl+X', 'cut'],
    ['Ctrl+V', 'paste'], ['Enter', 'enterKey'], ['Esc', 'escKey'], ['Alt', 'altKey']];
  window.rastroOpenShortcutGuide = () => showPanel(t('shortcuts'),
    element('dl', {}, ...shortcuts.flatMap(([keys, label]) => [element('dt', { textContent: keys }), element('dd', { textContent: t(label) })])),
    element('a', { href: window.__RASTRO_PUBLIC_URL__, target: '_blank', textContent: t('website') }));

  // The folder panel: the native side lists only the added folders and what lies inside them.
  const folderPanel = $('#folderPanel');
  window.rastroToggleFolderExplorer = () => {
    folderPanel.hidden = !folderPanel.hidden;
    if (!folderPanel.hidden) post('rastroFolders', { action: 'load' });
  };
  window.rastroAddProjectFolder = () => {
    folderPanel.hidden = false;
    post('rastroFolders', { action: 'add' });
  };
  $('#addFolderButton').onclick = window.rastroAddProjectFolder;
  // A click on a folder lists its children under it, or folds them again; a click on a file opens it.
  const entryList = entries => element('ul', {}, ...entries.map(entry => {
    const item = element('li', {}, element('button', { className: entry.isDirectory ? 'folder' : 'file', textContent: entry.name, title: entry.path }));
    item.dataset.path = entry.path;
    item.firstChild.onclick = () => {
      if (!entry.isDirectory) post('rastroFolders', { action: 'open', path: entry.path });
      else if (item.classList.toggle('open')) post('rastroFolders', { action: 'list', path: entry.path });
      else item.querySelector('ul')?.remove();
    };
    return item;
  }));
  window.rastroFolderRootsDidUpdate = roots => $('#folderTree').replaceChildren(entryList(roots));
  window.rastroFolderChildrenDidLoad = (path, children) => {
    const item = [...document.querySelectorAll('#folderTree li')].find(candidate => candidate.dataset.path === path);
    if (!item?.classList.contains('open')) return;
    item.querySelector('ul')?.remove();
    item.append(entryList(children));
  };

  // Esc closes the open panel, else the find bar.
  document.addEventListener('keydown', event => {
    if (event.key !== 'Escape') return;
    if (!overlay.hidden) closePanel();
    else if (!findBar.hidden) $('#findClose').click();
  });

  const relabel = () => {
    document.documentElement.lang = language;
    $('#language').value = language;
    document.querySelectorAll('[data-label]').forEach(node => { node.textContent = t(node.dataset.label); });
    document.querySelectorAll('[data-placeholder]').forEach(node => { node.placeholder = t(node.dataset.placeholder); });
    document.querySelectorAll('[data-tip]').forEach(node => { node.title = t(node.dataset.tip); });
  };
  $('#language').onchange = event => {
    language = event.target.value;
    relabel();
    render();
    post('rastroLanguage', language);
  };

  relabel();
  if (state.openTabs.length) render();
  else newNote();
})();
