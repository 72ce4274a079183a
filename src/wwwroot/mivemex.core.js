/* MIVEMEX.Core browser side: the functions the components call through IJSRuntime (classic script). */
(function () {
    'use strict';
    const byId = id => (id ? document.getElementById(id) : null);
    const call = (ref, method, ...args) => { if (ref) ref.invokeMethodAsync(method, ...args).catch(() => { }); };
    const once = (el, key) => { if (!el || el['__fs_' + key]) return false; el['__fs_' + key] = true; return true; };
    const split = value => String(value ?? '').split(/[;,]/).map(item => item.trim().toLowerCase()).filter(Boolean);

    /* ---------- Field dependencies ---------- */
    const deps = new Map();
    function parentsOf(r) {
        const list = [];
        for (const p of deps.values())
            if (p !== r && ((r.parentId && p.token === String(r.parentId)) || (r.token && p.children.includes(r.token)))) list.push(p);
        return list;
    }
    function computeActive(r, stack) {
        if (stack.has(r)) return false;
        const parents = parentsOf(r);
        if (!r.parentId && parents.length === 0) return r.active && !r.hidden;
        if (r.hidden) return false;
        stack.add(r);
        const wanted = split(r.response);
        const result = parents.some(p => !p.hidden && p.values.length > 0 && computeActive(p, stack)
            && (wanted.length === 0 || p.values.some(v => wanted.includes(v))));
        stack.delete(r);
        return result;
    }
    function evaluateDependencies() {
        for (const r of deps.values()) {
            const want = computeActive(r, new Set());
            if (want === r.active) { r.sent = undefined; continue; }
            if (r.sent === want) continue;
            r.sent = want;
            call(r.ref, 'SetActiveAsync', want);
        }
    }

    /* ---------- HTML editor ---------- */
    const editors = new Map();
    const escapeAttr = value => String(value ?? '').replace(/&/g, '&amp;').replace(/"/g, '&quot;').replace(/</g, '&lt;').replace(/>/g, '&gt;');
    document.addEventListener('selectionchange', () => {
        const selection = document.getSelection();
        if (!selection || selection.rangeCount === 0) return;
        const range = selection.getRangeAt(0);
        for (const state of editors.values())
            if (state.el.isConnected && state.el.contains(range.commonAncestorContainer)) state.range = range.cloneRange();
    });
    function restoreSelection(editorId) {
        const el = byId(editorId);
        if (!el) return null;
        const state = editors.get(editorId);
        el.focus();
        const selection = document.getSelection();
        let range = state && state.range && el.contains(state.range.commonAncestorContainer) ? state.range : null;
        if (!range) { range = document.createRange(); range.selectNodeContents(el); range.collapse(false); }
        selection.removeAllRanges();
        selection.addRange(range);
        return el;
    }
    function imageFiles(list) { return Array.from(list || []).filter(file => /^image\//.test(file.type)); }
    function fillInput(input, files) {
        if (!input || input.disabled || !files.length) return false;
        const transfer = new DataTransfer();
        files.slice(0, input.multiple ? files.length : 1).forEach(file => transfer.items.add(file));
        input.files = transfer.files;
        input.dispatchEvent(new Event('change', { bubbles: true }));
        return true;
    }
    const htmlEditor = {
        set(editorId, html) {
            const el = byId(editorId);
            if (!el) return '';
            if (el.innerHTML === (html ?? '')) return el.innerHTML;
            el.innerHTML = html ?? '';
            if (document.activeElement === el) document.getSelection().collapse(el, el.childNodes.length);
            return el.innerHTML;
        },
        initialize(rootId, editorId, fileInputId, allowDragImage, allowUpload, active) {
            const el = byId(editorId);
            if (!el) return;
            let state = editors.get(editorId);
            if (!state || state.el !== el) {
                state = { el, range: null };
                editors.set(editorId, state);
                const take = (event, files) => {
                    const images = imageFiles(files);
                    if (!state.active || !state.allowUpload || images.length === 0) return;
                    event.preventDefault();
                    fillInput(byId(state.fileInputId), images);
                };
                el.addEventListener('dragover', event => { if (state.active && state.allowDragImage && state.allowUpload) event.preventDefault(); });
                el.addEventListener('drop', event => { if (state.allowDragImage) take(event, event.dataTransfer && event.dataTransfer.files); });
                el.addEventListener('paste', event => take(event, event.clipboardData && event.clipboardData.files));
            }
            Object.assign(state, { rootId, fileInputId, allowDragImage, allowUpload, active });
            el.contentEditable = active ? 'true' : 'false';
        },
        command(editorId, command, value) {
            const el = restoreSelection(editorId);
            if (!el) return '';
            if (command === 'formatBlock') { if (value) document.execCommand('formatBlock', false, '<' + value + '>'); }
            else document.execCommand(command, false, value ?? null);
            return el.innerHTML;
        },
        action(editorId, action, texts) {
            texts = texts || {};
            const el = byId(editorId);
            if (!el) return '';
            if (action === 'link') {
                const url = window.prompt(texts.link || 'URL', 'https://');
                if (!url) return el.innerHTML;
                restoreSelection(editorId);
                if (document.getSelection().isCollapsed) document.execCommand('insertHTML', false, '<a href="' + escapeAttr(url) + '">' + escapeAttr(url) + '</a>');
                else document.execCommand('createLink', false, url);
            } else if (action === 'unlink') {
                restoreSelection(editorId);
                document.execCommand('unlink');
            } else if (action === 'imageUrl') {
                const url = window.prompt(texts.image || 'URL', 'https://');
                if (url) return htmlEditor.insertImage(editorId, url, '');
            } else if (action === 'table') {
                const rows = Math.min(50, parseInt(window.prompt(texts.rows || 'Rows', '2'), 10) || 0);
                const columns = Math.min(20, parseInt(window.prompt(texts.columns || 'Columns', '2'), 10) || 0);
                if (rows > 0 && columns > 0) {
                    const row = '<tr>' + '<td>&nbsp;</td>'.repeat(columns) + '</tr>';
                    return htmlEditor.insertHtml(editorId, '<table class="table table-bordered"><tbody>' + row.repeat(rows) + '</tbody></table><p><br></p>');
                }
            } else if (action === 'hr') {
                restoreSelection(editorId);
                document.execCommand('insertHorizontalRule');
            }
            return el.innerHTML;
        },
        html(editorId) { const el = byId(editorId); return el ? el.innerHTML : ''; },
        insertHtml(editorId, html) {
            const el = restoreSelection(editorId);
            if (!el) return '';
            document.execCommand('insertHTML', false, html ?? '');
            return el.innerHTML;
        },
        insertImage(editorId, url, fileName) {
            return htmlEditor.insertHtml(editorId, '<img src="' + escapeAttr(url) + '" alt="' + escapeAttr(fileName) + '">');
        },
        dispose(rootId) {
            for (const [id, state] of editors) if (state.rootId === rootId) editors.delete(id);
        }
    };

    /* ---------- Combo box / tag box ---------- */
    const choices = new Map();
    function focusables(container) {
        return container ? Array.from(container.querySelectorAll('button[role="option"]:not([disabled]), [role="option"] input:not([disabled])')) : [];
    }
    function choiceOpen(state) {
        const trigger = byId(state.triggerId);
        return !!trigger && trigger.getAttribute('aria-expanded') === 'true';
    }
    function choiceClose(state, restore) {
        if (state.mode === 'tag') call(state.ref, 'CloseSuggestionsAsync', restore);
        else call(state.ref, 'CloseMenuAsync', restore);
    }
    function choiceKey(state, event) {
        if (event.isComposing) return;
        const onTrigger = event.target.id === state.triggerId;
        if (state.mode === 'tag') {
            if (!onTrigger || !['Enter', ',', ';', 'Backspace', 'Escape', 'ArrowDown', 'ArrowUp', 'Home', 'End'].includes(event.key)) return;
            if (['Enter', ',', ';', 'ArrowDown', 'ArrowUp'].includes(event.key)) event.preventDefault();
            call(state.ref, 'TagKeyAsync', event.key);
            return;
        }
        if (event.key === 'Escape') {
            if (choiceOpen(state)) { event.preventDefault(); call(state.ref, 'CloseMenuAsync', true); }
        } else if (onTrigger && (event.key === 'ArrowDown' || event.key === 'ArrowUp')) {
            event.preventDefault();
            call(state.ref, 'OpenMenuAsync', event.key === 'ArrowUp');
        } else if (['ArrowDown', 'ArrowUp', 'Home', 'End'].includes(event.key)) {
            const items = focusables(state.root.querySelector('[role="listbox"]'));
            const index = items.indexOf(document.activeElement);
            if (items.length === 0 || (index < 0 && !(event.target.matches('.fs-selectbox-filter') && event.key.startsWith('Arrow')))) return;
            event.preventDefault();
            const next = event.key === 'Home' ? 0 : event.key === 'End' || (index < 0 && event.key === 'ArrowUp') ? items.length - 1
                : (index + (event.key === 'ArrowDown' ? 1 : -1) + items.length) % items.length;
            items[next].focus();
        }
    }
    // Bootstrap's capturing dropdown key handler throws on a .dropdown-menu without a data-bs-toggle (the combo's and the grid's,
    // which Blazor opens): those keys are kept from it here, and the combo menu keys handled.
    window.addEventListener('keydown', event => {
        const menu = ['Escape', 'ArrowDown', 'ArrowUp'].includes(event.key) && event.target.closest && event.target.closest('.dropdown-menu');
        if (!menu || (menu.parentElement && menu.parentElement.querySelector('[data-bs-toggle="dropdown"]'))) return;
        event.stopPropagation();
        for (const state of choices.values())
            if (state.mode !== 'tag' && state.root.contains(event.target)) { choiceKey(state, event); return; }
    }, true);
    document.addEventListener('pointerdown', event => {
        for (const state of choices.values())
            if (state.root.isConnected && !state.root.contains(event.target) && choiceOpen(state)) choiceClose(state, false);
    }, true);

    /* ---------- Modal ---------- */
    const modals = new Map();
    function topModal() {
        let top = null;
        for (const [id, state] of modals) if (state.visible && byId(id)) top = id;
        return top;
    }
    document.addEventListener('keydown', event => {
        const id = topModal();
        if (!id) return;
        const state = modals.get(id);
        if (event.key === 'Escape' && !event.defaultPrevented) {
            if (!state.isStatic) { event.preventDefault(); call(state.ref, 'DismissFromClientAsync'); }
        } else if (event.key === 'Tab') {
            const root = byId(id);
            const items = Array.from(root.querySelectorAll('a[href], button:not([disabled]), input:not([disabled]):not([type="hidden"]), select:not([disabled]), textarea:not([disabled]), [tabindex]:not([tabindex="-1"])'))
                .filter(item => item.offsetParent !== null);
            if (items.length === 0) { event.preventDefault(); root.focus(); return; }
            const first = items[0], last = items[items.length - 1];
            if (!root.contains(document.activeElement) || (event.shiftKey && document.activeElement === first)) { event.preventDefault(); (event.shiftKey ? last : first).focus(); }
            else if (!event.shiftKey && document.activeElement === last) { event.preventDefault(); first.focus(); }
        }
    });
    document.addEventListener('click', event => {
        const id = topModal();
        if (id && event.target === byId(id) && !modals.get(id).isStatic) call(modals.get(id).ref, 'DismissFromClientAsync');
    });

    /* ---------- Loading overlay ---------- */
    const loadings = new Map();
    const setLoading = (rootId, visible) => { const el = byId(rootId); if (el) el.hidden = !visible; };
    window.addEventListener('submit', event => {
        if (event.defaultPrevented) return;
        for (const [id, options] of loadings)
            if (options.showOnSubmit && event.target.matches && safeMatches(event.target, options.formSelector)) setLoading(id, true);
    });
    document.addEventListener('click', event => {
        for (const [id, options] of loadings)
            if (options.triggerSelector && event.target.closest && safeClosest(event.target, options.triggerSelector)) setLoading(id, true);
    });
    window.addEventListener('pageshow', event => { if (event.persisted) for (const id of loadings.keys()) setLoading(id, false); });
    function safeMatches(el, selector) { try { return !!selector && el.matches(selector); } catch { return false; } }
    function safeClosest(el, selector) { try { return !!el.closest(selector); } catch { return false; } }

    /* ---------- Drop zones (upload, file manager, grid upload) ---------- */
    const drops = new Map();
    function dropEntry(event) {
        for (let el = event.target; el && el !== document; el = el.parentElement)
            if (el.id && drops.has(el.id)) return drops.get(el.id);
        return null;
    }
    const hasFiles = event => !!event.dataTransfer && Array.from(event.dataTransfer.types || []).includes('Files');
    document.addEventListener('dragover', event => {
        if (hasFiles(event) && dropEntry(event)) { event.preventDefault(); event.dataTransfer.dropEffect = 'copy'; }
    });
    document.addEventListener('drop', event => {
        const entry = dropEntry(event);
        if (!entry || !hasFiles(event)) return;
        event.preventDefault();
        fillInput(byId(entry.inputId), Array.from(event.dataTransfer.files));
    });

    /* ---------- Accessibility ---------- */
    const A11Y_TOGGLES = ['highContrast', 'darkContrast', 'grayscale', 'underlineLinks', 'readableFont', 'dyslexiaFont', 'textSpacing',
        'lineHeight', 'pauseMotion', 'focusHighlight', 'largeCursor', 'readingGuide', 'readingMask'];
    const A11Y_EXCLUSIVE = { highContrast: 'darkContrast', darkContrast: 'highContrast', readableFont: 'dyslexiaFont', dyslexiaFont: 'readableFont' };
    const a11yRoots = new Map();
    let a11y = { font: 0, states: {} };
    const a11yKey = key => (key == null ? null : key || 'MIVEMEX.Acessibilidade');
    const a11yStates = () => Object.fromEntries(A11Y_TOGGLES.map(name => [name, !!a11y.states[name]]));
    function a11yApply() {
        const html = document.documentElement;
        A11Y_TOGGLES.forEach(name => html.classList.toggle('fs-a11y-' + name, !!a11y.states[name]));
        html.style.fontSize = a11y.font ? (100 + a11y.font * 10) + '%' : '';
    }
    function a11yPanelOpen(rootId) { const panel = byId(rootId + '_panel'); return !!panel && !panel.hidden; }
    document.addEventListener('mousemove', event => {
        if (a11y.states.readingGuide || a11y.states.readingMask) document.documentElement.style.setProperty('--fs-a11y-y', event.clientY + 'px');
    });
    document.addEventListener('keydown', event => {
        for (const [id, state] of a11yRoots) {
            const root = byId(id);
            if (!root) continue;
            if (state.shortcuts && event.altKey && event.code === 'KeyA') {
                event.preventDefault();
                const trigger = root.querySelector('.fs-accessibility__trigger');
                if (trigger) trigger.click();
            } else if (state.shortcuts && state.reader && event.altKey && event.code === 'KeyR') {
                event.preventDefault();
                core.accessibilityRead(state.mainSelector, state.registration);
            } else if (event.key === 'Escape' && a11yPanelOpen(id)) call(state.ref, 'CloseAccessibilityAsync');
            return;
        }
    });
    document.addEventListener('pointerdown', event => {
        for (const [id, state] of a11yRoots) {
            const root = byId(id);
            if (root && !root.contains(event.target) && a11yPanelOpen(id)) call(state.ref, 'CloseAccessibilityAsync');
        }
    }, true);

    /* ---------- Grid text editors ---------- */
    function applyMask(value, mask) {
        if (!mask || !/[09AS]/.test(mask)) return value;
        let result = '', index = 0;
        for (const token of mask) {
            if (index >= value.length) break;
            if ('09AS'.includes(token)) {
                const test = token === '0' || token === '9' ? /[0-9]/ : token === 'S' ? /\p{L}/u : /[\p{L}\p{Nd}]/u;
                while (index < value.length && !test.test(value[index])) index++;
                if (index >= value.length) break;
                result += value[index++];
                continue;
            }
            result += token;
            if (value[index] === token) index++;
        }
        return result;
    }
    const gridFocus = new Map();

    /* ---------- Date pickers ---------- */
    const pickers = new Map();
    function createPicker(inputId, locale, format, minuteStep, enableTime, useSeconds, messages) {
        const input = byId(inputId);
        if (!input || pickers.has(inputId) || !window.tempusDominus || !window.tempusDominus.TempusDominus) return;
        try {
            const picker = new window.tempusDominus.TempusDominus(input.closest('.input-group') || input, {
                stepping: minuteStep || 1,
                display: { components: { clock: !!enableTime, hours: !!enableTime, minutes: !!enableTime, seconds: !!useSeconds },
                    icons: { time: 'bi bi-clock', date: 'bi bi-calendar-event', up: 'bi bi-arrow-up', down: 'bi bi-arrow-down', previous: 'bi bi-chevron-left', next: 'bi bi-chevron-right', today: 'bi bi-calendar-check', clear: 'bi bi-trash', close: 'bi bi-x-lg' } },
                localization: Object.assign({}, messages || {}, { locale, format })
            });
            const subscription = picker.subscribe(window.tempusDominus.Namespace.events.change, event => {
                input.value = event.date ? picker.dates.formatInput(event.date) : '';
                input.dispatchEvent(new Event('change', { bubbles: true }));
            });
            pickers.set(inputId, { picker, subscription });
        } catch (error) {
            console.warn('MIVEMEX: date picker not attached', error);
        }
    }
    function disposePicker(inputId) {
        const entry = pickers.get(inputId);
        if (!entry) return;
        pickers.delete(inputId);
        try { entry.subscription && entry.subscription.unsubscribe && entry.subscription.unsubscribe(); entry.picker.dispose(); } catch { }
    }

    /* ---------- QR code copy and open (no interop call: delegated) ---------- */
    document.addEventListener('click', async event => {
        const open = event.target.closest && event.target.closest('a.fs-qrcode__action[href^="data:"]');
        if (open) {
            event.preventDefault();
            const url = URL.createObjectURL(await (await fetch(open.href)).blob());
            window.open(url, '_blank', 'noopener');
            setTimeout(() => URL.revokeObjectURL(url), 30000);
            return;
        }
        const button = event.target.closest && event.target.closest('[data-fs-qr-copy]');
        if (!button) return;
        let source = button.previousElementSibling, status = button.nextElementSibling;
        while (source && !source.matches('textarea[data-fs-qr-copy-value]')) source = source.previousElementSibling;
        while (status && !status.matches('[data-fs-qr-copy-status]')) status = status.nextElementSibling;
        const text = source ? source.value : '';
        let copied = false;
        try { await navigator.clipboard.writeText(text); copied = true; }
        catch {
            const temp = document.createElement('textarea');
            temp.value = text;
            temp.setAttribute('readonly', '');
            temp.style.cssText = 'position:fixed;left:-9999px;top:0';
            document.body.appendChild(temp);
            temp.select();
            try { copied = document.execCommand('copy'); } catch { copied = false; }
            temp.remove();
        }
        if (status) status.textContent = button.getAttribute(copied ? 'data-fs-qr-copied' : 'data-fs-qr-failed') || '';
    });

    const core = {
        dependencyRegister(registration, rootId, token, parentId, children, values, response, hidden, active, dotnetRef) {
            const previous = deps.get(registration);
            deps.set(registration, {
                rootId, token: token ? String(token).trim().toLowerCase() : '', parentId: parentId || 0,
                children: split(children), values: Array.from(values || []).map(v => String(v).trim().toLowerCase()).filter(Boolean),
                response, hidden: !!hidden, active: !!active, ref: dotnetRef, sent: previous ? previous.sent : undefined
            });
            evaluateDependencies();
        },
        dependencyUnregister(registration) {
            if (deps.delete(registration)) evaluateDependencies();
        },
        initializeCompositeValidation(rootId, focusTargetId, proxyId) {
            const proxy = byId(proxyId);
            if (!proxy) return false;
            proxy.dataset.fsFocusTarget = focusTargetId || '';
            if (once(proxy, 'composite')) proxy.addEventListener('invalid', () => {
                const target = byId(proxy.dataset.fsFocusTarget);
                if (target && typeof target.focus === 'function') target.focus();
            });
            return true;
        },
        setFieldValidity(inputId, message) {
            const el = byId(inputId);
            if (el && el.setCustomValidity) el.setCustomValidity(message || '');
        },
        click(elementId) { const el = byId(elementId); if (el) el.click(); },
        localizedFileInitialize(inputId) {
            const input = byId(inputId);
            if (!once(input, 'fileLabel')) return;
            input.addEventListener('change', () => {
                const wrapper = input.closest('[data-fs-standalone-file]');
                const label = wrapper && wrapper.querySelector('span[data-fs-file-label]');
                if (!label) return;
                const count = input.files ? input.files.length : 0;
                label.textContent = count === 0 ? (wrapper.dataset.empty || '') : count === 1 ? input.files[0].name
                    : (wrapper.dataset.many || '{0}').replace('{0}', String(count));
            });
        },
        download(fileName, contentType, base64) {
            const binary = atob(base64 || '');
            const bytes = new Uint8Array(binary.length);
            for (let i = 0; i < binary.length; i++) bytes[i] = binary.charCodeAt(i);
            const url = URL.createObjectURL(new Blob([bytes], { type: contentType || 'application/octet-stream' }));
            const link = document.createElement('a');
            link.href = url;
            link.download = fileName || 'download';
            document.body.appendChild(link);
            link.click();
            link.remove();
            setTimeout(() => URL.revokeObjectURL(url), 30000);
        },
        htmlEditor,
        choiceInitialize(rootId, triggerOrInputId, mode, dotnetRef, registration) {
            const root = byId(rootId);
            if (!root) return;
            let state = choices.get(rootId);
            if (!state || state.root !== root || state.registration !== registration) {
                if (state) core.choiceDispose(rootId, state.registration);
                state = { root, registration };
                state.onKey = event => choiceKey(state, event);
                state.onFocusOut = event => {
                    if (event.relatedTarget && !root.contains(event.relatedTarget) && choiceOpen(state)) choiceClose(state, false);
                };
                root.addEventListener('keydown', state.onKey);
                root.addEventListener('focusout', state.onFocusOut);
                choices.set(rootId, state);
            }
            Object.assign(state, { triggerId: triggerOrInputId, mode, ref: dotnetRef });
        },
        choiceFocusMenu(rootId, last) {
            const root = byId(rootId);
            const menu = root && root.querySelector('[role="listbox"]');
            const items = focusables(menu);
            const target = items.length ? items[last ? items.length - 1 : 0] : menu && menu.querySelector('input');
            if (target) target.focus();
        },
        choiceFocus(rootId, elementId) { const el = byId(elementId); if (el) el.focus(); },
        choiceDispose(rootId, registration) {
            const state = choices.get(rootId);
            if (!state || (registration && state.registration !== registration)) return;
            state.root.removeEventListener('keydown', state.onKey);
            state.root.removeEventListener('focusout', state.onFocusOut);
            choices.delete(rootId);
        },
        checkboxGroupInitialize(groupId, minimum, message) {
            const group = byId(groupId);
            if (!group) return;
            group.__fsGroup = { minimum: minimum || 1, message: message || '' };
            const update = () => {
                const options = group.__fsGroup;
                if (!options) return;
                const boxes = Array.from(group.querySelectorAll('input[type="checkbox"]'));
                const checked = boxes.filter(box => box.checked && !box.disabled).length;
                boxes.forEach((box, index) => box.setCustomValidity(index === 0 && checked < options.minimum ? options.message : ''));
            };
            if (once(group, 'checkboxGroup')) group.addEventListener('change', update);
            update();
        },
        checkboxGroupDispose(groupId) {
            const group = byId(groupId);
            if (!group) return;
            group.__fsGroup = null;
            group.querySelectorAll('input[type="checkbox"]').forEach(box => box.setCustomValidity(''));
        },
        calendarInitialize(inputId, locale, format, messages) { createPicker(inputId, locale, format, 1, false, false, messages); },
        calendarDispose: disposePicker,
        dateTimeInitialize(inputId, locale, format, minuteStep, enableTime, useSeconds, messages) {
            createPicker(inputId, locale, format, minuteStep, enableTime, useSeconds, messages);
        },
        dateTimeDispose: disposePicker,
        wizardValidateStep(rootId, index) {
            const root = byId(rootId);
            const panel = root && root.querySelector('[data-fs-wizard-panel="' + index + '"]');
            if (!panel) return true;
            const controls = Array.from(panel.querySelectorAll('input, select, textarea')).filter(control => control.willValidate);
            const invalid = controls.filter(control => !control.checkValidity());
            if (invalid.length > 0) invalid[0].reportValidity();
            return invalid.length === 0;
        },
        wizardFocusInvalid(rootId, index) {
            const root = byId(rootId);
            const panel = root && root.querySelector('[data-fs-wizard-panel="' + index + '"]');
            if (!panel) return;
            const target = Array.from(panel.querySelectorAll('.is-invalid, [aria-invalid="true"], :invalid'))
                .find(el => !el.classList.contains('fs-composite-validation') && el.type !== 'hidden' && typeof el.focus === 'function' && !el.matches('fieldset, form'));
            if (target) target.focus();
        },
        modalInitialize(rootId, dotnetRef, visible, isStatic) {
            const previous = modals.get(rootId);
            modals.set(rootId, { ref: dotnetRef, visible: !!visible, isStatic: !!isStatic });
            const root = byId(rootId);
            if (visible && !(previous && previous.visible) && root && !root.contains(document.activeElement))
                (root.querySelector('[autofocus]') || root).focus();
        },
        modalDispose(id) { modals.delete(id); },
        tabInitialize(rootId) {
            const root = byId(rootId);
            if (!root) return;
            root.querySelectorAll('[role="tab"][data-bs-toggle]').forEach(tab => tab.removeAttribute('data-bs-toggle'));
            if (!once(root, 'tabs')) return;
            root.addEventListener('keydown', event => {
                const tab = event.target.closest('[role="tab"]');
                if (!tab || !['ArrowRight', 'ArrowLeft', 'ArrowDown', 'ArrowUp', 'Home', 'End'].includes(event.key)) return;
                const tabs = Array.from(tab.closest('[role="tablist"]').querySelectorAll('[role="tab"]:not([disabled])'));
                const index = tabs.indexOf(tab);
                const forward = event.key === 'ArrowRight' || event.key === 'ArrowDown';
                const next = event.key === 'Home' ? tabs[0] : event.key === 'End' ? tabs[tabs.length - 1]
                    : tabs[(index + (forward ? 1 : -1) + tabs.length) % tabs.length];
                if (!next) return;
                event.preventDefault();
                next.focus();
                next.click();
            });
        },
        tabDispose() { },
        loadingInitialize(rootId, showOnSubmit, formSelector, triggerSelector) {
            loadings.set(rootId, { showOnSubmit: !!showOnSubmit, formSelector, triggerSelector });
        },
        loadingShow(rootId) { setLoading(rootId, true); },
        loadingHide(rootId) { setLoading(rootId, false); },
        loadingDispose(rootId) { loadings.delete(rootId); },
        dependencies(checkBootstrapJs, checkBootstrapIcons, checkTempusDominus) {
            const missing = [];
            if (checkBootstrapJs && !(window.bootstrap && window.bootstrap.Modal)) missing.push('Bootstrap JS');
            if (checkBootstrapIcons) {
                const probe = document.createElement('i');
                probe.className = 'bi bi-check';
                probe.style.cssText = 'position:absolute;visibility:hidden';
                document.body.appendChild(probe);
                const family = getComputedStyle(probe, '::before').fontFamily || '';
                probe.remove();
                if (!/bootstrap-icons/i.test(family)) missing.push('Bootstrap Icons');
            }
            if (checkTempusDominus && !(window.tempusDominus && window.tempusDominus.TempusDominus)) missing.push('Tempus Dominus');
            return missing;
        },
        accessibilityInitialize(rootId, storageKey, shortcuts, semanticFixes, mainSelector, reader, registration) {
            const previous = a11yRoots.get(rootId);
            const key = a11yKey(storageKey);
            a11yRoots.set(rootId, { key, shortcuts: !!shortcuts, mainSelector, reader: !!reader, registration, ref: previous && previous.registration === registration ? previous.ref : null });
            if (key) {
                try {
                    const saved = JSON.parse(localStorage.getItem(key) || 'null');
                    if (saved && typeof saved === 'object') a11y = { font: Math.max(-2, Math.min(5, Number(saved.font) || 0)), states: saved.states || {} };
                } catch { }
            }
            a11yApply();
            if (semanticFixes) document.querySelectorAll('img:not([alt])').forEach(img => img.setAttribute('alt', ''));
        },
        accessibilityConnect(rootId, dotnetRef, registration) {
            const state = a11yRoots.get(rootId);
            if (!state || state.registration !== registration) return;
            state.ref = dotnetRef;
            call(dotnetRef, 'AccessibilityStateChanged', a11yStates());
        },
        accessibilitySyncButtons() {
            for (const id of a11yRoots.keys()) {
                const root = byId(id);
                if (root) root.querySelectorAll('[data-action]').forEach(button => {
                    if (A11Y_TOGGLES.includes(button.dataset.action)) button.setAttribute('aria-pressed', a11y.states[button.dataset.action] ? 'true' : 'false');
                });
            }
        },
        accessibilityFocus(rootId, open) {
            const root = byId(rootId);
            if (!root) return;
            const target = open ? root.querySelector('.fs-accessibility__panel .fs-accessibility__option, .fs-accessibility__close') : root.querySelector('.fs-accessibility__trigger');
            if (target) target.focus();
        },
        accessibilitySkip(mainSelector) {
            let target = null;
            try { target = document.querySelector(mainSelector); } catch { }
            if (!target) return;
            if (!target.hasAttribute('tabindex')) target.setAttribute('tabindex', '-1');
            target.focus();
            target.scrollIntoView({ block: 'start' });
        },
        accessibilityRead(mainSelector) {
            if (!('speechSynthesis' in window)) return;
            if (speechSynthesis.speaking) { speechSynthesis.cancel(); return; }
            let text = String(document.getSelection() || '').trim();
            if (!text) { try { const main = document.querySelector(mainSelector); text = main ? main.innerText : ''; } catch { } }
            if (!text) return;
            const utterance = new SpeechSynthesisUtterance(text.slice(0, 30000));
            utterance.lang = document.documentElement.lang || navigator.language;
            speechSynthesis.speak(utterance);
        },
        accessibilityDispose(id, registration) {
            const state = a11yRoots.get(id);
            if (state && (!registration || state.registration === registration)) a11yRoots.delete(id);
        },
        accessibility(action, storageKey) {
            if (action === 'font-inc') a11y.font = Math.min(5, a11y.font + 1);
            else if (action === 'font-dec') a11y.font = Math.max(-2, a11y.font - 1);
            else if (action === 'reset') a11y = { font: 0, states: {} };
            else if (A11Y_TOGGLES.includes(action)) {
                a11y.states[action] = !a11y.states[action];
                if (a11y.states[action] && A11Y_EXCLUSIVE[action]) a11y.states[A11Y_EXCLUSIVE[action]] = false;
            } else return;
            a11yApply();
            const key = a11yKey(storageKey);
            if (key) { try { localStorage.setItem(key, JSON.stringify(a11y)); } catch { } }
            const states = a11yStates();
            for (const state of a11yRoots.values()) call(state.ref, 'AccessibilityStateChanged', states);
        },
        async loginConsume(resultPath, componentKey) {
            const flow = new URLSearchParams(window.location.search).get('mivemexLogin');
            if (!flow) return null;
            const base = String(resultPath || '').replace(/\/+$/, '') + '/' + encodeURIComponent(flow);
            try {
                const tokenResponse = await fetch(base + '/token', { credentials: 'same-origin', cache: 'no-store' });
                if (!tokenResponse.ok) return null;
                const tokenBody = await tokenResponse.json();
                const response = await fetch(base + '?componentId=' + encodeURIComponent(componentKey || ''), {
                    method: 'POST', credentials: 'same-origin', cache: 'no-store',
                    headers: { RequestVerificationToken: tokenBody.requestToken ?? tokenBody.RequestToken ?? '' }
                });
                if (response.status !== 200) return null;
                const body = await response.json();
                return body.token ?? body.Token ?? null;
            } catch {
                return null;
            }
        },
        gridPreferences: {
            load(key) {
                try {
                    const value = JSON.parse(localStorage.getItem(key) || 'null');
                    return value && typeof value === 'object' && !Array.isArray(value) ? value : null;
                } catch { return null; }
            },
            save(key, prefs) { try { localStorage.setItem(key, JSON.stringify(prefs)); } catch { } }
        },
        gridValidateEditor(containerId) {
            const container = byId(containerId);
            if (!container) return true;
            const controls = Array.from(container.querySelectorAll('input, select, textarea')).filter(control => control.willValidate);
            const invalid = controls.filter(control => !control.checkValidity());
            if (invalid.length > 0) invalid[0].reportValidity();
            return invalid.length === 0;
        },
        gridInitializeEditors() {
            // The modal editor renders beside the grid root, so one document listener serves every [data-fs-grid-text] input (and, set up on load, every input[data-mask]).
            if (!once(document, 'gridEditors')) return;
            document.addEventListener('input', event => {
                const input = event.target;
                if (!input.matches || !input.matches('[data-fs-grid-text], input[data-mask]')) return;
                let value = input.value;
                if (input.dataset.uppercase === 'true') value = value.toUpperCase();
                if (input.dataset.mask) value = applyMask(value, input.dataset.mask);
                if (value !== input.value) input.value = value;
            }, true);
        },
        gridCaptureFocus(gridId) {
            const root = byId(gridId);
            const active = document.activeElement;
            gridFocus.set(gridId, root && active && root.contains(active) && active.dataset ? active.dataset.fsFocus || null : null);
        },
        gridRestoreFocus(gridId) {
            const marker = gridFocus.get(gridId);
            gridFocus.delete(gridId);
            const root = byId(gridId);
            if (!marker || !root || root.contains(document.activeElement) && document.activeElement !== root) return;
            const target = Array.from(root.querySelectorAll('[data-fs-focus]')).find(el => el.dataset.fsFocus === marker && !el.disabled);
            if (target) target.focus();
        },
        gridUploadDrop(dropId, enabled) {
            if (enabled) drops.set(dropId, { inputId: dropId + '_input', owner: dropId });
            else drops.delete(dropId);
        },
        uploadInitialize(wrapperId, inputId, dropId) {
            if (!byId(dropId)) return false;
            drops.set(dropId, { inputId, owner: wrapperId });
            return true;
        },
        uploadDispose(wrapperId) {
            for (const [id, entry] of drops) if (entry.owner === wrapperId) drops.delete(id);
        },
        fileManagerInitialize(managerId, fileInputId) { drops.set(managerId, { inputId: fileInputId, owner: managerId }); },
        fileManagerFocus(managerId, elementId, entryId) {
            const root = byId(managerId);
            const entry = entryId && root ? Array.from(root.querySelectorAll('[data-fs-fm-rename]')).find(el => el.getAttribute('data-fs-fm-rename') === entryId) : null;
            const target = entry || byId(elementId);
            if (target) target.focus();
        },
        fileManagerRelativePaths(folderInputId) {
            const input = byId(folderInputId);
            return input && input.files ? Array.from(input.files).map(file => file.webkitRelativePath || file.name) : [];
        },
        fileManagerDispose(managerId) {
            for (const [id, entry] of drops) if (entry.owner === managerId) drops.delete(id);
        }
    };

    window.MIVEMEX_Core = Object.assign(window.MIVEMEX_Core || {}, core);
    core.gridInitializeEditors();

    window.FSLocalizedEditors = window.FSLocalizedEditors || {
        date(input, cultureName, messages) {
            if (!input || !input.setCustomValidity) return;
            input.__fsMessages = messages || {};
            if (cultureName) input.lang = cultureName;
            if (!once(input, 'localizedDate')) return;
            input.addEventListener('invalid', () => {
                const text = input.__fsMessages;
                input.setCustomValidity('');
                if (input.validity.valueMissing) input.setCustomValidity(text.required || '');
                else if (input.validity.badInput || input.validity.rangeOverflow || input.validity.rangeUnderflow) input.setCustomValidity(text.invalid || '');
            });
            const clear = () => input.setCustomValidity('');
            input.addEventListener('input', clear);
            input.addEventListener('change', clear);
        }
    };
})();
