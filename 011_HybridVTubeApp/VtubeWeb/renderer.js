// Stand-in for the avatar studio's renderer bundle: the Live2D renderer (index.html) and the browser
// face and upper-body tracker (camera.html), which cannot be had here. It speaks the message
// protocol of LocalWebView ({type, payload} JSON both ways) and draws the avatar simply: the
// model's pictures when it has them, else a plain face with the model's name. The camera page lists
// the cameras and shows the camera but reports no face and no body.
(() => {
  const host = window.chrome && window.chrome.webview;
  const post = (type, payload) => { if (host) host.postMessage({ type, payload }); };
  const handlers = document.body.dataset.page === 'camera' ? camera() : renderer();
  if (host) host.addEventListener('message', e => { const m = e.data || {}; const h = handlers[m.type]; if (h) h(m.payload); });
  post('ready');

  function renderer() {
    const canvas = document.querySelector('canvas'), g = canvas.getContext('2d');
    let model = null, frame = null, config = {}, active = true, images = new Map(), motion = null, motionTimer = 0, drawn = 0, drag = null;
    const expressions = new Set();
    const status = () => post('live2dStatus', { motion, expressions: [...expressions] });
    const presentation = () => config.presentation || (model && model.presentation) || { x: 0, y: 0, scale: 1 };
    const assetUrl = path => 'https://models.hyvtube.local/' + model.id + '/' + path.split('/').map(encodeURIComponent).join('/');
    const actions = kind => (model && model.live2D && model.live2D[kind]) || [];

    function loadModel(m) {
      model = m; images = new Map(); expressions.clear(); motion = null;
      const paths = new Set((m.sequences || []).flatMap(s => (s.frames || []).map(f => f.assetPath)).filter(Boolean));
      if (m.thumbnail) paths.add(m.thumbnail);
      for (const path of paths) { const img = new Image(); img.src = assetUrl(path); images.set(path, img); }
      post('layers', { count: Math.max(1, paths.size) });
      if (m.type === 'Live2D') post('live2dParameters', { modelId: m.id, smirkSupported: false, irisSupported: false });
      status();
    }

    function picture() {
      const sequences = model.sequences || [];
      const sprite = frame && frame.sprite;
      const sequence = (sprite && sequences.find(s => s.id === sprite.sequenceId)) || sequences.find(s => s.slot === 'Idle') || sequences.find(s => (s.frames || []).length);
      const f = sequence && sequence.frames && (sequence.frames[sprite ? sprite.frameIndex : 0] || sequence.frames[0]);
      const img = images.get((f && f.assetPath) || model.thumbnail);
      return img && img.complete && img.naturalWidth ? img : null;
    }

    function face(size) {
      const mouth = Math.min(1, Math.max(frame ? frame.mouth : 0, frame ? frame.voiceLevel / 1000 : 0));
      const blink = frame ? (frame.blinkLeft + frame.blinkRight) / 2 : 0;
      g.fillStyle = '#ffd6aa'; g.strokeStyle = '#282c34'; g.lineWidth = size * 0.02;
      g.beginPath(); g.arc(0, 0, size * 0.4, 0, Math.PI * 2); g.fill(); g.stroke();
      g.fillStyle = '#282c34';
      for (const side of [-1, 1]) { g.beginPath(); g.ellipse(side * size * 0.14, -size * 0.08, size * 0.035, size * 0.05 * Math.max(0.1, 1 - blink), 0, 0, Math.PI * 2); g.fill(); }
      g.fillStyle = '#962832'; g.beginPath(); g.ellipse(0, size * 0.17, size * 0.11, size * (0.01 + mouth * 0.09), 0, 0, Math.PI * 2); g.fill();
      g.fillStyle = '#e8eef2'; g.font = Math.round(size * 0.07) + 'px sans-serif'; g.textAlign = 'center';
      g.fillText(model.name + (motion ? ' · ' + motion : ''), 0, size * 0.52);
    }

    function draw() {
      requestAnimationFrame(draw);
      if (!active) return;
      const w = canvas.width = innerWidth, h = canvas.height = innerHeight;
      g.clearRect(0, 0, w, h);
      if (!model || config.showAvatar === false) return;
      const p = presentation(), size = Math.min(w, h) * (p.scale || 1) * (config.scale || 1);
      g.save();
      g.translate(w / 2 + (p.x || 0) * w / 2, h / 2 - (p.y || 0) * h / 2);
      if (config.flip) g.scale(-1, 1);
      g.rotate(((frame && frame.roll) || 0) * Math.PI / 180);
      const img = picture();
      if (img) { const k = size / Math.max(img.naturalWidth, img.naturalHeight); g.drawImage(img, -img.naturalWidth * k / 2, -img.naturalHeight * k / 2, img.naturalWidth * k, img.naturalHeight * k); }
      else face(size);
      g.restore();
      drawn++;
    }

    function placement(scale, x, y) {
      const clamp = (v, a, b) => Math.min(b, Math.max(a, v));
      post('placement', { scale: clamp(scale, 0.1, 4), x: clamp(x, -2, 2), y: clamp(y, -2, 2) });
    }
    addEventListener('pointerdown', e => {
      if (!model || e.button !== 0) return;
      if (config.isOutput) { if (!config.lockPosition) post('outputMove', { hit: e.clientX >= innerWidth - 16 && e.clientY >= innerHeight - 16 ? 17 : 2 }); return; }
      const p = presentation(); drag = { x: e.clientX, y: e.clientY, px: p.x || 0, py: p.y || 0 };
    });
    addEventListener('pointermove', e => { if (drag) placement(presentation().scale || 1, drag.px + (e.clientX - drag.x) * 2 / Math.max(1, innerWidth), drag.py - (e.clientY - drag.y) * 2 / Math.max(1, innerHeight)); });
    addEventListener('pointerup', () => { drag = null; });
    addEventListener('wheel', e => { if (!model || config.isOutput) return; const p = presentation(); placement((p.scale || 1) * (e.deltaY < 0 ? 1.08 : 1 / 1.08), p.x || 0, p.y || 0); });
    setInterval(() => { post('fps', { fps: drawn }); drawn = 0; }, 1000);
    requestAnimationFrame(draw);

    return {
      active: on => { active = !!on; },
      model: loadModel,
      releaseModel: () => { model = null; images = new Map(); },
      frame: f => { frame = f; },
      config: c => { config = c || {}; document.body.style.background = config.background || 'transparent'; },
      language: () => {},
      live2dMotion: args => {
        const file = args && args[0]; if (!file) return;
        const action = actions('motions').find(a => a.file === file);
        motion = file; status(); clearTimeout(motionTimer);
        motionTimer = setTimeout(() => { motion = null; status(); }, ((action && action.duration) || 3) * 1000);
      },
      live2dExpression: args => { const file = args && args[0]; if (!file) return; if (expressions.has(file)) expressions.delete(file); else expressions.add(file); status(); },
      live2dReset: () => { clearTimeout(motionTimer); motion = null; expressions.clear(); status(); },
      animationAudit: () => post('animationAudit', { standIn: true }),
      diagnostics: () => post('diagnostics', { standIn: true, model: model && model.id, layers: images.size })
    };
  }

  function camera() {
    const video = document.querySelector('video'), shot = document.createElement('canvas');
    let stream = null, preview = false, mirror = true, timer = 0;

    async function devices() {
      let list = [];
      try { list = (await navigator.mediaDevices.enumerateDevices()).filter(d => d.kind === 'videoinput'); } catch { }
      post('devices', { cameras: list.map((d, i) => ({ id: d.deviceId, name: d.label || 'Camera ' + (i + 1) })) });
    }
    function stop() { clearInterval(timer); timer = 0; if (stream) stream.getTracks().forEach(t => t.stop()); stream = null; video.srcObject = null; }
    function previews() {
      clearInterval(timer); timer = 0;
      if (!preview || !stream) return;
      timer = setInterval(() => {
        if (!video.videoWidth) return;
        shot.width = 320; shot.height = Math.round(320 * video.videoHeight / video.videoWidth);
        const g = shot.getContext('2d'); g.save(); if (mirror) { g.translate(shot.width, 0); g.scale(-1, 1); }
        g.drawImage(video, 0, 0, shot.width, shot.height); g.restore();
        post('preview', { image: shot.toDataURL('image/jpeg', 0.7) });
      }, 500);
    }

    return {
      devices,
      start: async request => {
        stop(); request = request || {}; mirror = request.mirror !== false;
        const video_ = { width: request.width, height: request.height, frameRate: request.requestedFps };
        if (request.data) video_.deviceId = { exact: request.data };
        try {
          stream = await navigator.mediaDevices.getUserMedia({ video: video_, audio: false });
          video.srcObject = stream; await video.play();
          post('error', { message: 'The face tracker is not available in this build: the camera runs, but no face is reported.' });
          post('bodyState', { state: request.upperBody ? 'Error' : 'Off' });
          devices(); previews();
        } catch (e) { post('error', { message: 'Camera could not start: ' + e.message }); }
      },
      stop,
      upperBody: on => post('bodyState', { state: on ? 'Error' : 'Off' }),
      preview: on => { preview = !!on; previews(); },
      language: () => {},
      selftest: () => post('selftest', { passed: false }),
      selftestBody: () => post('selftestBody', { passed: false })
    };
  }
})();
