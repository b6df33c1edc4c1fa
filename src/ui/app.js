// The settings page: renders the host's "state" messages and sends its commands (SettingsForm.OnMessage).
const W = window.chrome.webview;
const send = (cmd, o) => W.postMessage(Object.assign({ cmd }, o));
const $ = s => document.querySelector(s);
const esc = s => String(s == null ? '' : s).replace(/[&<>"']/g, c => '&#' + c.charCodeAt(0) + ';');
let S = null, sel = 0, page = 'groups', stateAt = 0, apps = null, drag = null, task = null, playing = -1, surahs = null;

const PAGES = { groups: 'الجروبات', look: 'الشكل', widgets: 'الويدجتات', timer: 'مؤقت الإيقاف', alerts: 'التنبيهات والصلاة', 'quran-listen': 'سماع القرآن', 'quran-read': 'قراءة المصحف' };
const WIDGETS = { clock: 'الساعة', calendar: 'التقويم', system: 'النظام', note: 'الملاحظات', prayer: 'الصلاة', recycle: 'سلة المحذوفات', weather: 'الطقس', network: 'سرعة النت', pomodoro: 'بومودورو', island: 'النوتش' };
const SPECIAL = { thispc: 'هذا الكمبيوتر', recycle: 'سلة المحذوفات', control: 'لوحة التحكم', network: 'الشبكة', documents: 'المستندات', downloads: 'التنزيلات', desktop: 'سطح المكتب' };
const POWER = { sleep: 'سكون', hibernate: 'إسبات', shutdown: 'إيقاف التشغيل', restart: 'إعادة التشغيل', lock: 'قفل الجهاز' };
const STYLES = { grid: 'شبكة', list: 'قائمة', iphone: 'آيفون' };
const DAYS = ['الأحد', 'الاثنين', 'الثلاثاء', 'الأربعاء', 'الخميس', 'الجمعة', 'السبت'];
const REPEAT = { once: 'مرة واحدة', daily: 'كل يوم', days: 'أيام محددة' };

const chk = (label, on, js, id) => `<label><input type="checkbox" ${id ? 'id="' + id + '"' : ''} ${on ? 'checked' : ''} onchange="${js}"> ${label}</label>`;
const pick = (opts, val, js, id) => `<select ${id ? 'id="' + id + '"' : ''} onchange="${js}">` +
  Object.keys(opts).map(k => `<option value="${esc(k)}" ${k === String(val) ? 'selected' : ''}>${esc(opts[k])}</option>`).join('') + '</select>';
const swatches = (color, js) => S.palette.map(c => `<span class="sw ${c === color ? 'on' : ''}" style="background:${c}" onclick="${js.replace('$', c)}"></span>`).join('');

W.addEventListener('message', e => {
  const m = e.data;
  if (m.type === 'state') {
    S = m; stateAt = Date.now();
    if (m.select != null) sel = m.select;
    if (m.page) page = m.page;
    render();
  } else if (m.type === 'page') { page = m.page; render(); }
  else if (m.type === 'toast') toast(m.text);
  else if (m.type === 'apps') { apps = m.list; render(); }
  else if (m.type === 'sound') {
    const f = document.getElementById(m.target);
    if (f) { f.value = m.path; f.dispatchEvent(new Event('change')); }
  } else if (m.type === 'audio') {
    const a = $('#player');
    a.pause();
    if (m.cmd === 'stop') a.currentTime = 0;
  }
});
addEventListener('DOMContentLoaded', () => send('getState'));

function toast(text) {
  const t = $('#toast');
  t.textContent = text; t.className = 'on';
  clearTimeout(toast.h); toast.h = setTimeout(() => t.className = '', 3000);
}

function go(p) { page = p; render(); }

function render() {
  if (!S) return;
  document.body.className = (S.look.theme || 'dark') + (S.look.skin === 'apple' ? ' apple' : '');
  $('#nav').innerHTML = Object.keys(PAGES).map(p => `<a class="${p === page ? 'on' : ''}" onclick="go('${p}')">${PAGES[p]}</a>`).join('');
  const f = { groups, look, widgets, timer, alerts, 'quran-listen': listen, 'quran-read': read }[page] || groups;
  $('#main').innerHTML = `<h2>${PAGES[page] || ''}</h2>` + f();
  if (page === 'quran-read') loadSurahs();
}

// ── groups ────────────────────────────────────────────────────────
function groups() {
  if (sel >= S.groups.length) sel = Math.max(0, S.groups.length - 1);
  const g = S.groups[sel];
  let h = `<div class="row"><button class="main" onclick="send('addGroup')">+ جروب جديد</button>
    <button onclick="send('organize')">رتّب سطح المكتب</button>
    ${S.canUndo ? `<button onclick="send('undoOrganize')">رجّع الترتيب</button>` : ''}
    <button onclick="send('autoArrange')">رصّ الجروبات</button></div><div class="cols"><ul id="groups">` +
    S.groups.map((x, i) => `<li class="${i === sel ? 'on' : ''}" draggable="true" onclick="sel=${i};render()"
      ondragstart="drag={group:${i}}" ondragover="event.preventDefault()" ondrop="dropOnGroup(event,${i})">
      <span class="dot" style="background:${esc(x.color)}"></span>${esc(x.name)}${x.hidden ? ' <span class="dim">(مخفي)</span>' : ''}</li>`).join('') + '</ul>';
  if (!g) return h + '<p class="dim">مفيش جروبات لسه.</p></div>';
  h += `<div class="card" style="flex:1"><div class="row"><input value="${esc(g.name)}" oninput="S.groups[sel].name=this.value;send('updateGroup',{index:sel,name:this.value})">
    ${swatches(g.color, "send('updateGroup',{index:sel,color:'$'})")}</div>
    <div class="row">العرض: ${pick(Object.assign({ '': 'زي الإعداد العام' }, STYLES), g.panelStyle, "send('updateGroup',{index:sel,panelStyle:this.value})")}
    ${chk('مخفي', g.hidden, "send('updateGroup',{index:sel,hidden:this.checked})")}</div>
    <div class="row"><button onclick="send('addFilesDialog',{index:sel})">+ ملفات</button>
    ${pick(Object.assign({ '': '+ مكان خاص…' }, SPECIAL), '', "send('addSpecial',{index:sel,item:this.value})")}
    <button onclick="send('openFolder',{index:sel})">افتح الفولدر</button>
    <button onclick="if(confirm('تمسح الجروب «'+S.groups[sel].name+'»؟'))send('deleteGroup',{index:sel})">امسح الجروب</button></div>
    <div class="items" ondragover="event.preventDefault();this.classList.add('drop')" ondragleave="this.classList.remove('drop')" ondrop="dropFiles(event)">` +
    g.items.map((it, j) => `<div class="item" draggable="true" title="${esc(it.path)}" ondragstart="drag={file:S.groups[sel].items[${j}].file}"
      ondragover="event.preventDefault()" ondrop="dropOnItem(event,${j})"
      ondblclick="send('launch',{path:this.title})" oncontextmenu="event.preventDefault();send('contextMenu',{index:sel,path:this.title})">
      ${it.icon ? `<img src="${it.icon}">` : `<b>${esc(it.name.charAt(0))}</b>`}<span>${esc(it.name)}</span>
      <button class="x" onclick="send('removeItem',{index:sel,file:S.groups[sel].items[${j}].file})">✕</button></div>`).join('') +
    (g.items.length ? '' : '<p class="dim">اسحب ملفات هنا أو دوس «+ ملفات».</p>') + '</div></div></div>';
  return h;
}

function dropOnGroup(e, i) {
  e.preventDefault();
  if (drag && drag.group != null && drag.group !== i) { send('reorderGroups', { from: drag.group, to: i }); sel = i; }
  else if (drag && drag.file && i !== sel) send('moveItem', { from: sel, to: i, file: drag.file });
  drag = null;
}

function dropOnItem(e, to) {
  if (!drag || !drag.file) return;
  e.preventDefault(); e.stopPropagation();
  const g = S.groups[sel], from = g.items.findIndex(x => x.file === drag.file);
  g.items.splice(to, 0, g.items.splice(from, 1)[0]);
  send('reorderItems', { index: sel, order: g.items.map(x => x.file) });
  drag = null; render();
}

function dropFiles(e) {
  e.preventDefault();
  e.currentTarget.classList.remove('drop');
  if (e.dataTransfer.files.length) W.postMessageWithAdditionalObjects({ cmd: 'addFiles', index: sel }, e.dataTransfer.files);
}

// ── look ──────────────────────────────────────────────────────────
function look() {
  const l = S.look;
  return `<div class="card"><div class="row">حجم الأيقونة: <input id="tileSize" type="range" min="64" max="160" step="8" value="${l.tileSize}" onchange="sendLook()"> <span class="dim">${l.tileSize}</span></div>
    <div class="row">شكل اللوحة: ${pick(STYLES, l.panelStyle, 'sendLook()', 'panelStyle')}
    الثيم: ${pick({ dark: 'غامق', light: 'فاتح', glass: 'زجاج' }, l.theme, 'sendLook()', 'theme')}
    الأعمدة: <input id="maxColumns" type="number" min="1" max="10" value="${l.maxColumns}" onchange="sendLook()"></div>
    <div class="row">${chk('أسماء تحت الأيقونات', l.showLabels, 'sendLook()', 'showLabels')} ${chk('افتح الجروب بالوقوف عليه', l.openOnHover, 'sendLook()', 'openOnHover')}
    ${chk('يشتغل مع الويندوز', l.autostart, 'sendLook()', 'autostart')}</div></div>
    <h3>ستايلات جاهزة</h3><div class="row">` +
    Object.entries({ apple: 'Apple فاتح', 'apple-dark': 'Apple غامق', glass: 'زجاج', ninja: 'نينجا' }).map(([k, v]) => `<button onclick="send('applyPreset',{name:'${k}'})">${v}</button>`).join('') + '</div>';
}

function sendLook() {
  // Every look field goes with each update: a missing flag would turn it off.
  const o = { tileSize: +$('#tileSize').value, panelStyle: $('#panelStyle').value, theme: $('#theme').value, maxColumns: +$('#maxColumns').value,
    showLabels: $('#showLabels').checked, openOnHover: $('#openOnHover').checked, autostart: $('#autostart').checked };
  send('updateLook', o);
  Object.assign(S.look, o);
  render();
}

// ── widgets ───────────────────────────────────────────────────────
function widgets() {
  return S.widgets.map(w => {
    const js = o => `updWidget('${w.type}',{${o}})`;
    let extra = '';
    if (w.type === 'clock') extra = pick({ '': 'رقمية', analog: 'عقارب' }, w.variant, js('variant:this.value')) + chk('الثواني', w.showSeconds, js('showSeconds:this.checked'));
    if (w.type === 'pomodoro') extra = `<input type="number" min="1" max="180" value="${esc(w.variant || 25)}" onchange="${js('variant:this.value')}"> دقيقة`;
    if (w.type === 'island') extra = pick({ '': 'ساعة لما مفيش حاجة', media: 'الميديا بس' }, w.variant, js('variant:this.value'));
    if (w.type === 'weather') extra = `المدينة: <input value="${esc(w.city)}" onchange="${js('city:this.value')}">`;
    return `<div class="card"><div class="row"><b style="width:110px">${WIDGETS[w.type] || w.type}</b>${chk('ظاهر', w.enabled, js('enabled:this.checked'))}
      ${swatches(w.color, js("color:'$'"))} ${extra}</div></div>`;
  }).join('');
}

function updWidget(type, o) {
  send('updateWidget', Object.assign({ type }, o));
  Object.assign(S.widgets.find(w => w.type === type), o);
  render();
}

// ── timer ─────────────────────────────────────────────────────────
const left = () => Math.max(0, S.timer.leftMs - (S.timer.paused ? 0 : Date.now() - stateAt));
const clock = ms => { const s = Math.ceil(ms / 1000), h = Math.floor(s / 3600), m = Math.floor(s / 60) % 60, x = s % 60;
  return (h ? h + ':' : '') + String(m).padStart(2, '0') + ':' + String(x).padStart(2, '0'); };
setInterval(() => { const c = $('#count'); if (c && S && S.timer.active) c.textContent = clock(left()); }, 1000);

function timer() {
  const t = S.timer;
  if (t.active) return `<div class="card"><div class="big" id="count">${clock(left())}</div><p style="text-align:center" class="dim">${esc(t.actionName)}${t.paused ? ' · متوقف' : ''}</p>
    <div class="row" style="justify-content:center">${t.paused ? `<button class="main" onclick="send('timerResume')">كمّل</button>` : `<button onclick="send('timerPause')">وقّف مؤقتاً</button>`}
    <button onclick="send('timerAdd',{seconds:300})">+5 دقايق</button><button onclick="send('timerCancel')">إلغاء</button></div></div>`;
  return `<div class="card"><div class="row">بعد <input id="th" type="number" min="0" value="0" style="width:60px"> ساعة و <input id="tm" type="number" min="0" value="30" style="width:60px"> دقيقة و <input id="ts" type="number" min="0" value="0" style="width:60px"> ثانية
    ${pick(POWER, t.power || 'sleep', '', 'power')}</div>
    <div class="row">${chk('وقّف الميديا', t.pauseMedia, '', 'pauseMedia')} ${chk('اقفل كل البرامج', t.closeAll, '', 'closeAll')} ${chk('اقفلها بالعافية', t.force, '', 'force')}</div>
    <div class="row"><button onclick="send('listApps')">اختار برامج تتقفل</button></div>` +
    (apps ? apps.map((a, i) => `<div class="row">${chk(`${a.icon ? `<img src="${a.icon}" width="20">` : ''} ${esc(a.name)} <span class="dim">${esc(a.title)}${a.count > 1 ? ' ×' + a.count : ''}</span>`,
      (t.apps || []).indexOf(a.name) >= 0, '', 'app' + i)}</div>`).join('') || '<p class="dim">مفيش برامج مفتوحة.</p>' : '') +
    `<div class="row"><button class="main" onclick="startTimer()">ابدأ</button></div></div>`;
}

function startTimer() {
  send('timerStart', { seconds: $('#th').value * 3600 + $('#tm').value * 60 + +$('#ts').value, power: $('#power').value, pauseMedia: $('#pauseMedia').checked,
    closeAll: $('#closeAll').checked, force: $('#force').checked, apps: apps ? apps.filter((a, i) => $('#app' + i).checked).map(a => a.name) : [] });
}

// ── alerts ────────────────────────────────────────────────────────
const soundField = (id, val, js) => `<input id="${id}" readonly value="${esc(val)}" placeholder="صوت الويندوز" onchange="${js}" style="width:260px">
  <button onclick="send('pickSound',{target:'${id}'})">اختار</button><button onclick="send('playSound',{path:$('#${id}').value})">▶</button><button onclick="send('stopSound')">■</button>`;

function alerts() {
  const p = S.prayer;
  let h = `<div class="card"><div class="row">${chk('نبهني بمواعيد الصلاة', p.enabled, "send('updatePrayer',{enabled:this.checked})")}
    المدينة: ${pick(Object.fromEntries(p.cities.map(c => [c, c])), p.city, "send('updatePrayer',{city:this.value})")}</div>
    <div class="row">قبلها بـ <input type="number" min="0" max="60" value="${p.before}" style="width:60px" onchange="send('updatePrayer',{before:+this.value})"> دقيقة ${soundField('soundBefore', p.soundBefore, "send('updatePrayer',{soundBefore:this.value})")}</div>
    <div class="row">${chk('وفي وقتها', p.atTime, "send('updatePrayer',{atTime:this.checked})")} ${soundField('soundAt', p.soundAt, "send('updatePrayer',{soundAt:this.value})")}</div>
    <div class="row">` + p.today.filter(x => x.key !== 'sunrise').map(x => chk(x.name, p.prayers.indexOf(x.key) >= 0, 'sendPrayers()', 'pr-' + x.key)).join(' ') + `</div>
    <table>` + p.today.map(x => `<tr class="${x.key === p.next ? 'next' : ''}"><td>${x.name}</td><td>${x.time}</td></tr>`).join('') + `</table>
    <div class="row"><button onclick="send('testPrayer',{path:S.prayer.soundAt})">جرّب التنبيه</button></div></div><h3>المهام</h3>`;
  h += S.tasks.map(t => `<div class="card row">${chk('', t.enabled, `send('toggleTask',{id:'${t.id}',enabled:this.checked})`)}<b>${esc(t.title)}</b>
    <span class="dim">${esc(t.time)} · ${t.repeat === 'days' ? t.days.map(d => DAYS[d]).join('، ') : t.repeat === 'once' ? esc(t.date) : REPEAT[t.repeat]}</span>
    <button onclick="task=S.tasks.find(x=>x.id==='${t.id}');render()">تعديل</button><button onclick="send('testTask',{id:'${t.id}'})">جرّب</button>
    <button onclick="send('deleteTask',{id:'${t.id}'})">امسح</button></div>`).join('');
  const t = task || { title: '', time: '09:00', repeat: 'once', date: new Date(Date.now() - new Date().getTimezoneOffset() * 60000).toISOString().slice(0, 10), days: [], notify: true, sound: true, soundPath: '' };
  return h + `<div class="card"><div class="row"><input id="tTitle" placeholder="اسم المهمة" value="${esc(t.title)}"> <input id="tTime" type="time" value="${esc(t.time)}">
    ${pick(REPEAT, t.repeat, 'task=readTask();render()', 'tRepeat')} ${t.repeat === 'once' ? `<input id="tDate" type="date" value="${esc(t.date)}">` : ''}</div>
    ${t.repeat === 'days' ? '<div class="row">' + DAYS.map((d, i) => chk(d, t.days.indexOf(i) >= 0, '', 'tDay' + i)).join(' ') + '</div>' : ''}
    <div class="row">${chk('إشعار', t.notify, '', 'tNotify')} ${chk('صوت', t.sound, '', 'tSound')} ${soundField('taskSound', t.soundPath, '')}</div>
    <div class="row"><button class="main" onclick="send('saveTask',readTask());task=null">${task && task.id ? 'احفظ التعديل' : '+ ضيف المهمة'}</button>
    ${task ? '<button onclick="task=null;render()">إلغاء</button>' : ''}</div></div>`;
}

function sendPrayers() {
  send('updatePrayer', { prayers: S.prayer.today.filter(x => x.key !== 'sunrise' && $('#pr-' + x.key).checked).map(x => x.key) });
}

function readTask() {
  return { id: task && task.id, title: $('#tTitle').value, time: $('#tTime').value, repeat: $('#tRepeat').value,
    date: $('#tDate') ? $('#tDate').value : (task && task.date), days: DAYS.map((d, i) => i).filter(i => $('#tDay' + i) && $('#tDay' + i).checked),
    notify: $('#tNotify').checked, sound: $('#tSound').checked, soundPath: $('#taskSound').value };
}

// ── Quran ─────────────────────────────────────────────────────────
function listen() {
  return `<div class="card">` + S.quran.playlist.map((q, i) => `<div class="row"><button onclick="play(${i})">${i === playing ? '⏸' : '▶'}</button>
    <span style="flex:1">${esc(q.title)}</span><span class="dim">${q.local ? 'ملف' : 'رابط'}</span><button onclick="send('quranRemove',{i:${i}})">✕</button></div>`).join('') +
    `${S.quran.playlist.length ? '' : '<p class="dim">القائمة فاضية.</p>'}</div><div class="card row"><input id="qTitle" placeholder="الاسم">
    <input id="qUrl" placeholder="https://…" style="width:320px"><button onclick="addLink()">+ رابط</button>
    <button onclick="send('quranAddFiles')">+ ملفات</button></div>`;
}

function addLink() {
  // An empty path would break the host's audio folder mapping, so it is never sent.
  if (!$('#qUrl').value.trim()) return toast('اكتب الرابط الأول');
  send('quranAdd', { title: $('#qTitle').value, url: $('#qUrl').value.trim() });
}

function play(i) {
  const a = $('#player');
  if (i === playing && !a.paused) { a.pause(); return; }
  if (i !== playing) { playing = i; a.src = S.quran.playlist[i].url; }
  a.className = 'on';
  a.play();
}

const player = $('#player');
player.onplay = () => { send('audioState', { playing: true }); render(); };
player.onpause = () => { send('audioState', { playing: false }); render(); };
player.onended = () => { if (S && playing + 1 < S.quran.playlist.length) play(playing + 1); };

function read() {
  return `<div class="cols"><div id="surahs" class="card"></div><div id="verses" class="card"></div></div>`;
}

function loadSurahs() {
  const last = JSON.parse(localStorage.getItem('lastVerse') || '{"s":1,"v":1}');
  const list = () => {
    $('#surahs').innerHTML = surahs.map(s => `<div id="s${s.id}" onclick="openSurah(${s.id})">${s.id}. ${s.name}</div>`).join('');
    openSurah(last.s, last.v);
  };
  if (surahs) list();
  else fetch('quran/index.json').then(r => r.json()).then(d => { surahs = d; list(); });
}

function openSurah(n, verse) {
  fetch('quran/' + n + '.json').then(r => r.json()).then(s => {
    document.querySelectorAll('#surahs div').forEach(d => d.className = d.id === 's' + n ? 'on' : '');
    $('#s' + n).scrollIntoView({ block: 'nearest' });
    $('#verses').innerHTML = `<h3>سورة ${s.name}</h3>` + s.verses.map(v => `<span id="v${v.id}" onclick="mark(${n},${v.id})">${v.text}</span><i>﴿${v.id}﴾</i>`).join(' ');
    if (verse) { $('#v' + verse).className = 'last'; $('#v' + verse).scrollIntoView({ block: 'center' }); }
  });
}

function mark(s, v) {
  // The verse last clicked is where the reader opens next time.
  localStorage.setItem('lastVerse', JSON.stringify({ s, v }));
  document.querySelectorAll('#verses span.last').forEach(x => x.className = '');
  $('#v' + v).className = 'last';
}
