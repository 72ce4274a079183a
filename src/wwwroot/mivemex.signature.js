// MIVEMEX.Core signature pad (ES module imported by FSSignaturePad). The Undo/Clear buttons are Blazor's.
const pads = new WeakMap();

function paintBackground(state) {
    const { canvas, ctx } = state;
    ctx.save();
    ctx.setTransform(1, 0, 0, 1, 0, 0);
    ctx.fillStyle = state.bgColor || '#ffffff';
    ctx.fillRect(0, 0, canvas.width, canvas.height);
    ctx.restore();
}

function fitWidth(state) {
    const width = Math.round(state.canvas.getBoundingClientRect().width);
    if (width > 0 && width !== state.canvas.width) {
        state.canvas.width = width;
        return true;
    }
    return false;
}

function point(state, event) {
    const rect = state.canvas.getBoundingClientRect();
    return {
        x: (event.clientX - rect.left) * (state.canvas.width / (rect.width || 1)),
        y: (event.clientY - rect.top) * (state.canvas.height / (rect.height || 1))
    };
}

export function initialize(rootEl, canvasEl, penColor, penWidth, bgColor, height, initialValue, allowExternalImage, dotnetRef) {
    if (!canvasEl) return;
    dispose(canvasEl);
    const state = {
        root: rootEl, canvas: canvasEl, ctx: canvasEl.getContext('2d', { willReadFrequently: true }), penColor: penColor || '#111827',
        penWidth: penWidth || 2.5, bgColor: bgColor || '#ffffff', ref: dotnetRef, stack: [], blank: true, drawing: false
    };
    canvasEl.height = Math.max(1, height || canvasEl.height);
    fitWidth(state);
    paintBackground(state);

    if (initialValue && (allowExternalImage || /^data:image\//i.test(initialValue))) {
        const image = new Image();
        image.onload = () => {
            if (!state.blank || state.stack.length) return;
            state.ctx.drawImage(image, 0, 0, state.canvas.width, state.canvas.height);
            state.blank = false;
        };
        image.src = initialValue;
    }

    state.down = event => {
        if (event.button !== undefined && event.button !== 0) return;
        if (state.blank && state.stack.length === 0 && fitWidth(state)) paintBackground(state);
        event.preventDefault();
        canvasEl.setPointerCapture && canvasEl.setPointerCapture(event.pointerId);
        const { ctx, canvas } = state;
        state.stack.push({ image: ctx.getImageData(0, 0, canvas.width, canvas.height), blank: state.blank });
        state.drawing = true;
        const p = point(state, event);
        ctx.strokeStyle = state.penColor;
        ctx.lineWidth = state.penWidth;
        ctx.lineCap = 'round';
        ctx.lineJoin = 'round';
        ctx.beginPath();
        ctx.moveTo(p.x, p.y);
        ctx.lineTo(p.x + 0.01, p.y);
        ctx.stroke();
    };
    state.move = event => {
        if (!state.drawing) return;
        event.preventDefault();
        const p = point(state, event);
        state.ctx.lineTo(p.x, p.y);
        state.ctx.stroke();
    };
    state.up = () => {
        if (!state.drawing) return;
        state.drawing = false;
        state.blank = false;
        if (state.ref) state.ref.invokeMethodAsync('SignatureChanged', canvasEl.toDataURL('image/png')).catch(() => { });
    };
    canvasEl.addEventListener('pointerdown', state.down);
    canvasEl.addEventListener('pointermove', state.move);
    canvasEl.addEventListener('pointerup', state.up);
    canvasEl.addEventListener('pointercancel', state.up);
    pads.set(canvasEl, state);
}

export function clear(canvasEl) {
    const state = pads.get(canvasEl);
    if (!state) return;
    state.stack = [];
    state.blank = true;
    paintBackground(state);
}

export function undo(canvasEl) {
    const state = pads.get(canvasEl);
    if (!state) return '';
    const previous = state.stack.pop();
    if (previous) {
        state.ctx.putImageData(previous.image, 0, 0);
        state.blank = previous.blank;
    }
    return state.blank ? '' : canvasEl.toDataURL('image/png');
}

export function dispose(canvasEl) {
    const state = canvasEl && pads.get(canvasEl);
    if (!state) return;
    canvasEl.removeEventListener('pointerdown', state.down);
    canvasEl.removeEventListener('pointermove', state.move);
    canvasEl.removeEventListener('pointerup', state.up);
    canvasEl.removeEventListener('pointercancel', state.up);
    pads.delete(canvasEl);
}
