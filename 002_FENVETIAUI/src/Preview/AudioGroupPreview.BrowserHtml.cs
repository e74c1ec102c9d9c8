/*
 * Builds a standalone HTML page for one audio classification, runs the tile focus trail, and
 * handles the quick-rename box. The page embeds every entry as JSON and includes a browser-side
 * player. That player keeps per-file listening time, order and repeat count in localStorage under
 * a key derived from the classification. The focus trail keeps up to three recent tile indexes in
 * _focusTrail and repaints every tile's border from it. Quick rename works in a fixed order:
 * ShowQuickRenameEntry records _quickRenameTargetPos, the KeyDown handler resolves the target tile
 * when Enter is pressed, and closing the box resets the position to -1.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FENVETIA.Core;
using FENVETIA.Core.Utils;
using FENVETIA.UI.Controls;

using Panel           = System.Windows.Controls.Panel;
using UserControl     = System.Windows.Controls.UserControl;
using IOPath          = System.IO.Path;
using WinBrushes      = System.Windows.Media.Brushes;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using KeyEventArgs    = System.Windows.Input.KeyEventArgs;

namespace FENVETIA.UI.Preview
{
    public partial class AudioGroupPreview : UserControl
    {
        // ── Browser HTML ──────────────────────────────────────────────
        // Static snapshot page. Everything the page needs is in here: the
        // entry data, a browser-side player, clipboard copying, per-entry
        // listening time and order persisted in localStorage, Undo of
        // deletion and a confirm prompt before the page closes while
        // entries are still waiting in the Undo buffer.
        private static string BuildAudioClassifiedHtml(
            string classification,
            List<(string FilePath, string Description)> rows)
        {

            // Structural separation: the entry data is a JSON payload embedded
            // in the page and consumed by the static JS below. Escaping is
            // delegated to the serialiser, which guarantees well-formed output.
            var data = JsonSerializer.Serialize(
                rows.Select(r => new { f = r.FilePath, d = r.Description }).ToList());
            // The key is serialised as JSON so it lands in the script as a quoted string literal.
            // Categories that differ only in letter case share one localStorage record, e.g.
            // "Birds" and "birds" both use "fenvetia.audio.birds".
            var key = JsonSerializer.Serialize("fenvetia.audio." + classification.ToLowerInvariant());
            // The HTML-encoded classification is used only in the title and heading. For example,
            // "A&B" becomes "A&amp;B" there, while the localStorage key uses the raw lower-cased
            // text.
            string Html = WebUtility.HtmlEncode(classification);
            // This is only an initial capacity. The builder grows as needed when the rows make the
            // JSON payload large.
            var sb = new StringBuilder(24576);
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html lang='en'><head><meta charset='utf-8'>");
            sb.AppendLine("<title>" + Html + " - Dratano Sound Collection</title>");
            sb.AppendLine("<style>");
            sb.AppendLine("  :root{--blue:#1f4e79;--green:#2d7d2d;--bg:#f2f4f7}");
            sb.AppendLine("  body{font-family:'Segoe UI',Arial,sans-serif;background:var(--bg);margin:0;padding:26px;color:#222}");
            sb.AppendLine("  .card{max-width:1100px;margin:0 auto;background:#fff;border-radius:10px;");
            sb.AppendLine("        box-shadow:0 2px 10px rgba(0,0,0,.12);padding:22px 26px}");
            sb.AppendLine("  h1{color:var(--blue);margin:0 0 2px 0;border-bottom:3px solid var(--blue);padding-bottom:8px}");
            sb.AppendLine("  .stamp{color:#777;font-size:12px;margin:8px 0 14px}");
            sb.AppendLine("  .bar{display:flex;gap:8px;align-items:center;flex-wrap:wrap;margin-bottom:12px}");
            sb.AppendLine("  .bar button{border:1px solid #b8c4d0;background:#eef3f8;border-radius:6px;padding:7px 14px;");
            sb.AppendLine("        cursor:pointer;font-size:13px;font-weight:600;color:#234}");
            sb.AppendLine("  .bar button:hover{background:#dde8f2}");
            sb.AppendLine("  .bar button.playing{background:#c0392b;border-color:#a93226;color:#fff}");
            sb.AppendLine("  table{border-collapse:collapse;width:100%}");
            sb.AppendLine("  th{background:var(--blue);color:#fff;padding:9px 10px;text-align:left;font-size:13px;position:sticky;top:0}");
            sb.AppendLine("  td{padding:8px 10px;border-bottom:1px solid #e6e6e6;font-size:14px;vertical-align:middle}");
            sb.AppendLine("  tbody tr:nth-child(even){background:#f8fafc}");
            sb.AppendLine("  tbody tr:hover{background:#eef4fb}");
            sb.AppendLine("  tr.playing td{background:#fff3cd}");
            sb.AppendLine("  tr.dragging{opacity:.45}");
            sb.AppendLine("  .num{width:38px;color:#888;text-align:right}");
            sb.AppendLine("  .c-play{width:88px}.c-file{width:64px}.c-dur{width:80px}.c-time{width:88px}.c-ord{width:64px}.c-del{width:66px}");
            sb.AppendLine("  .grip{cursor:grab;color:#aaa;padding-right:7px;user-select:none}");
            sb.AppendLine("  .btn{border:none;border-radius:5px;cursor:pointer;font-size:13px;padding:6px 12px;color:#fff}");
            sb.AppendLine("  .b-play{background:var(--green)}.b-play:hover{background:#3aa03a}");
            sb.AppendLine("  .b-play.on{background:#c0392b}");
            sb.AppendLine("  .b-file{background:#4a6fa5;padding:6px 9px}.b-file:hover{background:#5d84bb}");
            sb.AppendLine("  .b-del{background:#b23b3b;padding:6px 9px}.b-del:hover{background:#c9504f}");
            sb.AppendLine("  .time,.dur{font-family:Consolas,monospace;color:#444}");
            sb.AppendLine("  .ord{width:46px;padding:4px;border:1px solid #c4c4c4;border-radius:5px;text-align:center}");
            sb.AppendLine("  .hint{color:#888;font-size:12px;margin-top:12px;line-height:1.5}");
            sb.AppendLine("</style></head><body><div class='card'>");
            sb.AppendLine("<h1>" + Html + "</h1>");
            // The timestamp is local time to the minute. The count is the number of rows passed in
            // and does not follow later deletions in the page.
            sb.AppendLine("<div class='stamp'>Generated by Dratano on " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") +
                          " &mdash; " + rows.Count + " sound(s). Static snapshot with its own copies of the media &mdash; independent of the Dratano database.</div>");
            sb.AppendLine("<div class='bar'>");
            sb.AppendLine("  <button id='undoBtn' title='Restore the most recently deleted row'>Undo Delete</button>");
            sb.AppendLine("  <button id='arrangeBtn' title='Sort the rows by the numbers in the Order column'>Re-Arrange By Order</button>");
            sb.AppendLine("  <button id='autoBtn' title='Play every sound in Order sequence; each advances when the sound ends; toggles to STOP'>Auto-Play</button>");
            sb.AppendLine("  <button id='pauseBtn' title='Pause the current sound; press again to CONTINUE the auto presentation to the end as normal'>Pause</button>");
            sb.AppendLine("  <button id='skipBtn' title='Skip the sound currently playing and move to the next in the sequence'>Skip &#9197;</button>");
            sb.AppendLine("  <button id='stopBtn' title='Stop playback'>Stop</button>");
            sb.AppendLine("  <label style='font-weight:600;color:#234;margin-left:6px'>Mode: <select id='modeSel' title='What Auto-Play does: Straight = play the sequence once and stop; Random = shuffled order, reshuffles and continues when it completes; Total repeat = restart the whole sequence when it completes'>");
            sb.AppendLine("    <option value='straight' selected>Straight</option><option value='random'>Random</option><option value='repeat'>Total repeat</option></select></label>");
            sb.AppendLine("</div>");
            // Both placeholders are rewritten by updTotal and updLeft once the script runs.
            sb.AppendLine("<div id='fenvetiaTotal' style='font-weight:700;color:#1f4e79;margin:0 0 2px 0'>Total play time of all entries: measuring…</div>");
            sb.AppendLine("<div id='fenvetiaLeft' style='font-weight:700;color:#7a4a00;margin:0 0 8px 0' title='Overall time remaining, repeats included - updates live as you change any Repeat selector'>Time Left: --:--</div>");
            sb.AppendLine("<table id='tbl'><thead><tr>");
            sb.AppendLine("  <th class='num'>#</th><th class='c-play'>Play</th><th>Description</th>");
            sb.AppendLine("  <th class='c-file' title='Copy the media file name to the clipboard'>File</th>");
            sb.AppendLine("  <th class='c-dur'>Duration</th>");
            sb.AppendLine("  <th class='c-dur' title='Time remaining while this row is playing'>Left</th>");
            sb.AppendLine("  <th class='c-time' title='Accumulated listening time'>Time</th>");
            sb.AppendLine("  <th class='c-ord' title='Extra plays of this sound before Auto-Play advances. 0 = normal single play. Changeable WHILE playing.'>Repeat</th>");
            sb.AppendLine("  <th class='c-ord'>Order</th><th class='c-del'>Delete</th>");
            sb.AppendLine("</tr></thead><tbody id='tb'></tbody></table>");
            // All rows share this one audio element, so loading a new source in playRow replaces
            // whatever was playing.
            sb.AppendLine("<audio id='player' preload='metadata'></audio>");
            sb.AppendLine("<div class='hint'>Play starts a sound in the page's single player (starting another row stops the previous one). File copies the media file name. Duration is each sound's own length; Time accumulates while listening and is remembered by this browser. Type numbers in Order, then Re-Arrange By Order sorts the table; rows can also be dragged by their grip. Auto-Play follows the Order sequence, advancing when each sound ends, and toggles to STOP. Deleted rows wait in the Undo buffer; closing the page while any remain asks for confirmation.</div>");
            sb.AppendLine("</div><script>");
            sb.AppendLine("'use strict';");
            // Each entry is {f,d}. The f path is both the media source and the key of that entry's
            // record in the store.
            sb.AppendLine("const DATA=" + data + ";");
            sb.AppendLine("const KEY=" + key + ";");
            // The store is read once at load. Missing, malformed or blocked storage falls back to
            // an empty object, so the page still works and only forgets its state.
            sb.AppendLine("let store={};try{store=JSON.parse(localStorage.getItem(KEY)||'{}')}catch(e){store={}}");
            // Write failures, such as a full or disabled storage, are ignored. The in-memory store
            // stays current for the rest of the session.
            sb.AppendLine("function persist(){try{localStorage.setItem(KEY,JSON.stringify(store))}catch(e){}}");
            // Records are created lazily with t (seconds listened) and o (order). The repeat field
            // r is added only when a Repeat selector changes, so readers use r||0.
            sb.AppendLine("function rec(f){if(!store[f])store[f]={t:0,o:0};return store[f]}");
            // fmt rounds to whole seconds and shows hours only when nonzero. For example, 65
            // becomes "01:05" and 3725 becomes "1:02:05".
            sb.AppendLine("function fmt(s){s=Math.round(s);const h=Math.floor(s/3600),m=Math.floor(s%3600/60),x=s%60;");
            sb.AppendLine("  return (h?h+':':'')+String(m).padStart(2,'0')+':'+String(x).padStart(2,'0')}");
            sb.AppendLine("const tb=document.getElementById('tb');");
            sb.AppendLine("const player=document.getElementById('player');");
            // activeRow is the row loaded in the player and startTs is when its current timing
            // span began. autoQueue is null whenever Auto-Play is off, autoIdx points into it,
            // deleted is the Undo stack, and curPlays counts extra plays already done for
            // activeRow.
            sb.AppendLine("let activeRow=null,startTs=0,autoQueue=null,autoIdx=0,deleted=[],paused=false,curPlays=0;");
            sb.AppendLine("const AUDN=DATA.length;");
            sb.AppendLine("// COUNTDOWN: time LEFT on the playing row + grand total above the table");
            // totDur and gotDur grow as each row's metadata arrives. AUDN stays at the original
            // entry count, so deleted rows still count toward the total.
            sb.AppendLine("let totDur=0,gotDur=0;");
            sb.AppendLine("function updTotal(){const el=document.getElementById('fenvetiaTotal');if(!el)return;");
            sb.AppendLine("  el.textContent='Total play time of all entries: '+fmt(totDur)+(gotDur<AUDN?' (still measuring '+gotDur+'/'+AUDN+'…)':' ('+AUDN+' item'+(AUDN===1?'':'s')+')');}");
            // While audio plays, this shows the row's own remaining time as a negative value and
            // refreshes the overall countdown. It skips the update until the player knows a finite
            // duration.
            sb.AppendLine("player.addEventListener('timeupdate',()=>{");
            sb.AppendLine("  if(!activeRow||!isFinite(player.duration))return;");
            sb.AppendLine("  const c=activeRow.querySelector('.left');");
            sb.AppendLine("  if(c)c.textContent='-'+fmt(Math.max(0,player.duration-player.currentTime));");
            sb.AppendLine("  updLeft();});");
            sb.AppendLine("// OVERALL TIME LEFT (MIDI parity): current sound's remainder incl. its remaining");
            sb.AppendLine("// repeats, plus every still-queued sound at duration x (1 + its Repeat value).");
            sb.AppendLine("// Reacts live to Repeat selector changes; outside Auto-Play it shows the");
            sb.AppendLine("// sequence total with repeats included.");
            // Sums duration × (1 + Repeat) for rows from idx onward. A 30 s row with Repeat 2 adds
            // 90 s, and rows whose duration has not loaded yet add 0.
            sb.AppendLine("function rowsLeftFrom(list,idx){let t=0;for(let k=idx;k<list.length;k++){const tr=list[k];");
            sb.AppendLine("  const d=parseFloat(tr.dataset.dur)||0,rp=parseInt(tr.querySelector('.rep').value)||0;t+=d*(1+rp);}return t}");
            sb.AppendLine("function updLeft(){const el=document.getElementById('fenvetiaLeft');if(!el)return;let t=0;");
            // During Auto-Play the total is the rest of the current playback, plus its unplayed
            // repeats, plus every later queued row. With d=40, currentTime=10, Repeat 2 and
            // curPlays 0, that is 30 + 80 + the rest of the queue.
            sb.AppendLine("  if(autoQueue&&activeRow){");
            sb.AppendLine("    const d=parseFloat(activeRow.dataset.dur)||player.duration||0;");
            sb.AppendLine("    const rp=parseInt(activeRow.querySelector('.rep').value)||0;");
            sb.AppendLine("    t=Math.max(0,(isFinite(player.duration)?player.duration-player.currentTime:d));");
            // Skip sets curPlays to 1e9, so max(0, rp-curPlays) drops the skipped row's repeats to
            // 0.
            sb.AppendLine("    t+=d*Math.max(0,rp-curPlays);");
            sb.AppendLine("    t+=rowsLeftFrom(autoQueue,autoIdx+1);");
            sb.AppendLine("    el.textContent='Time Left: '+fmt(t);");
            sb.AppendLine("  } else {");
            // Outside Auto-Play this sums the rows currently in the table. Deleted rows drop out
            // because they are no longer in tb.rows.
            sb.AppendLine("    el.textContent='Time Left: '+fmt(rowsLeftFrom([...tb.rows],0))+' (sequence total incl. repeats)';");
            sb.AppendLine("  }}");
            sb.AppendLine("");
            // Rows are built in DATA order. A stored Order only fills the Order input; the table
            // is reordered only by Re-Arrange or by dragging.
            sb.AppendLine("function render(){");
            sb.AppendLine("  DATA.forEach((it,i)=>{");
            // With no stored order (absent or 0), the row defaults to its 1-based position. The
            // store is changed in memory here and saved on the next persist.
            sb.AppendLine("    const r=rec(it.f); if(!r.o)r.o=i+1;");
            sb.AppendLine("    const tr=document.createElement('tr'); tr.draggable=true; tr.dataset.f=it.f;");
            sb.AppendLine("    tr.innerHTML=`<td class='num'></td>`+");
            sb.AppendLine("      `<td><button class='btn b-play'>&#9654; Play</button></td>`+");
            sb.AppendLine("      `<td><span class='grip'>&#9776;</span><span class='dtext'></span></td>`+");
            sb.AppendLine("      `<td><button class='btn b-file' title='Copy file name'>File</button></td>`+");
            sb.AppendLine("      `<td class='dur'>--:--</td>`+");
            sb.AppendLine("      `<td class='left'>--:--</td>`+");
            sb.AppendLine("      `<td class='time'></td>`+");
            // The Repeat selector offers 0 to 24 extra plays.
            sb.AppendLine("      `<td><select class='rep' title='Extra plays before advancing (0 = normal)'>${Array.from({length:25},(_,k)=>`<option>${k}</option>`).join('')}</select></td>`+");
            sb.AppendLine("      `<td><input class='ord' type='number' min='1'></td>`+");
            sb.AppendLine("      `<td><button class='btn b-del'>Delete</button></td>`;");
            // The description and path go in through textContent and title rather than innerHTML,
            // so any markup in them shows as plain text.
            sb.AppendLine("    tr.querySelector('.dtext').textContent=it.d;");
            sb.AppendLine("    tr.querySelector('.dtext').title=it.f;");
            sb.AppendLine("    tr.querySelector('.time').textContent=fmt(r.t);");
            sb.AppendLine("    const ord=tr.querySelector('.ord'); ord.value=r.o;");
            // Empty or non-numeric input stores 0. Sorting treats 0 as 1e9, so that row goes last,
            // and the next load restores its default position.
            sb.AppendLine("    ord.addEventListener('input',()=>{rec(it.f).o=parseInt(ord.value)||0;persist()});");
            sb.AppendLine("    const rep=tr.querySelector('.rep'); rep.value=r.r||0;");
            // Changing Repeat saves it and recomputes Time Left at once. The ended handler also
            // reads the selector live, so a change takes effect mid-play.
            sb.AppendLine("    rep.addEventListener('change',()=>{rec(it.f).r=parseInt(rep.value)||0;persist();updLeft()});");
            sb.AppendLine("    tr.querySelector('.b-play').addEventListener('click',()=>toggleRow(tr));");
            sb.AppendLine("    tr.querySelector('.b-file').addEventListener('click',ev=>copyName(it.f,ev.target));");
            sb.AppendLine("    tr.querySelector('.b-del').addEventListener('click',()=>delRow(tr));");
            sb.AppendLine("    tb.appendChild(tr);");
            sb.AppendLine("    // fill Duration from the media's own metadata");
            // A separate Audio object per row reads only the metadata. If it fails to load,
            // Duration stays "--:--" and the total keeps showing "still measuring".
            sb.AppendLine("    const probe=new Audio(); probe.preload='metadata'; probe.src=it.f;");
            sb.AppendLine("    probe.addEventListener('loadedmetadata',()=>{");
            sb.AppendLine("      if(isFinite(probe.duration)){tr.querySelector('.dur').textContent=fmt(probe.duration);");
            // dataset stores the duration as a string, which rowsLeftFrom and updLeft read back
            // with parseFloat.
            sb.AppendLine("        tr.dataset.dur=probe.duration;totDur+=probe.duration;gotDur++;updTotal();updLeft();}});");
            sb.AppendLine("  });");
            sb.AppendLine("  renum();");
            sb.AppendLine("}");
            // The # column shows the visible position 1..n and is independent of the Order values.
            sb.AppendLine("function renum(){[...tb.rows].forEach((r,i)=>r.cells[0].textContent=i+1)}");
            sb.AppendLine("");
            sb.AppendLine("// ── single-player principle: starting a row stops the previous one ──");
            // Clicking Play on the active row stops everything, including Auto-Play. Clicking any
            // other row switches playback to it.
            sb.AppendLine("function toggleRow(tr){ if(tr===activeRow){stopAll();} else {playRow(tr);} }");
            sb.AppendLine("function playRow(tr){");
            // stopTiming must run before activeRow is reassigned, because it banks time for and
            // un-highlights the previous row. curPlays is reset so repeats are counted afresh for
            // the new row.
            sb.AppendLine("  stopTiming(); curPlays=0; setPaused(false);");
            sb.AppendLine("  player.src=tr.dataset.f;");
            sb.AppendLine("  player.currentTime=0;");
            // A rejected play() call, for example when playback is blocked or the file is missing,
            // is ignored. The row is still marked as playing and timed.
            sb.AppendLine("  player.play().catch(()=>{});");
            sb.AppendLine("  activeRow=tr; startTs=Date.now();");
            sb.AppendLine("  tr.classList.add('playing');");
            sb.AppendLine("  const b=tr.querySelector('.b-play'); b.classList.add('on'); b.innerHTML='&#9632; Stop';");
            sb.AppendLine("}");
            sb.AppendLine("function stopTiming(){");
            sb.AppendLine("  if(!activeRow)return;");
            // When paused, the Pause handler has already banked the span, so 0 is added here to
            // keep paused wall-clock time out of the Time column.
            sb.AppendLine("  const f=activeRow.dataset.f, el=paused?0:(Date.now()-startTs)/1000;");
            sb.AppendLine("  rec(f).t+=el; persist();");
            sb.AppendLine("  activeRow.querySelector('.time').textContent=fmt(rec(f).t);");
            sb.AppendLine("  const lc=activeRow.querySelector('.left'); if(lc)lc.textContent='--:--';");
            sb.AppendLine("  activeRow.classList.remove('playing');");
            sb.AppendLine("  const b=activeRow.querySelector('.b-play'); b.classList.remove('on'); b.innerHTML='&#9654; Play';");
            sb.AppendLine("  activeRow=null;");
            sb.AppendLine("}");
            sb.AppendLine("function stopAll(){");
            // Besides stopping playback, this ends Auto-Play and resets the Auto-Play button label
            // and highlight.
            sb.AppendLine("  stopTiming(); setPaused(false); curPlays=0;");
            sb.AppendLine("  try{player.pause()}catch(e){}");
            sb.AppendLine("  if(autoQueue){autoQueue=null;autoIdx=0;");
            sb.AppendLine("    const b=document.getElementById('autoBtn');b.textContent='Auto-Play';b.classList.remove('playing')}");
            sb.AppendLine("}");
            sb.AppendLine("document.getElementById('stopBtn').addEventListener('click',stopAll);");
            sb.AppendLine("// PAUSE / CONTINUE (MIDI parity): pausing banks the listened time (the Time");
            sb.AppendLine("// column counts wall-clock, so it must not tick while paused); Continue");
            sb.AppendLine("// resumes the auto presentation exactly where it left off.");
            sb.AppendLine("function setPaused(p){paused=p;const b=document.getElementById('pauseBtn');");
            sb.AppendLine("  b.textContent=p?'Continue ▶':'Pause';b.classList.toggle('playing',p);}");
            sb.AppendLine("document.getElementById('pauseBtn').addEventListener('click',()=>{");
            // Pause does nothing when no row is active. Continue starts a new timing span from the
            // current time, so the paused interval is never counted.
            sb.AppendLine("  if(!activeRow)return;");
            sb.AppendLine("  if(!paused){const f=activeRow.dataset.f;rec(f).t+=(Date.now()-startTs)/1000;persist();");
            sb.AppendLine("    activeRow.querySelector('.time').textContent=fmt(rec(f).t);");
            sb.AppendLine("    try{player.pause()}catch(e){};setPaused(true);}");
            sb.AppendLine("  else {startTs=Date.now();player.play().catch(()=>{});setPaused(false);}});");
            sb.AppendLine("// SKIP (MIDI parity): abandon the current sound (and its remaining repeats) and advance.");
            sb.AppendLine("document.getElementById('skipBtn').addEventListener('click',()=>{");
            // Setting curPlays very high makes the ended handler's repeat check fail. The
            // synthetic ended event then reuses the normal advance path, and outside Auto-Play it
            // just stops the row.
            sb.AppendLine("  if(!activeRow)return; curPlays=1e9;");
            sb.AppendLine("  player.dispatchEvent(new Event('ended'));setPaused(false);});");
            sb.AppendLine("");
            sb.AppendLine("// ── Auto-Play: Order sequence, advancing when each sound ENDS ──");
            sb.AppendLine("player.addEventListener('ended',()=>{");
            sb.AppendLine("  // REPEATS (MIDI parity): the selector is read NOW, so changing it mid-play takes effect");
            // A row with Repeat rp is played rp+1 times in total. Each restart banks the finished
            // play's time and begins a new timing span before rewinding.
            sb.AppendLine("  if(activeRow){const rp=parseInt(activeRow.querySelector('.rep').value)||0;");
            sb.AppendLine("    if(curPlays<rp){curPlays++;const f=activeRow.dataset.f;");
            sb.AppendLine("      rec(f).t+=(Date.now()-startTs)/1000;persist();startTs=Date.now();");
            sb.AppendLine("      activeRow.querySelector('.time').textContent=fmt(rec(f).t);");
            sb.AppendLine("      player.currentTime=0;player.play().catch(()=>{});updLeft();return;}}");
            // In Auto-Play the finished row is banked and un-highlighted before moving to the next
            // index.
            sb.AppendLine("  if(autoQueue){");
            sb.AppendLine("    stopTiming();");
            sb.AppendLine("    autoIdx++;");
            sb.AppendLine("    if(autoIdx>=autoQueue.length){");
            sb.AppendLine("      // AUTO COMPLETE (MIDI parity) - the Mode decides what happens next:");
            sb.AppendLine("      //   Straight = stop; Random = reshuffle and continue; Total repeat = restart");
            sb.AppendLine("      const mode=document.getElementById('modeSel').value;");
            // Random reshuffles the same queue in place, while Total repeat replays it in its
            // current order. Either way playback restarts from index 0.
            sb.AppendLine("      if(mode==='random'){shuffle(autoQueue);autoIdx=0;playRow(autoQueue[0]);return}");
            sb.AppendLine("      if(mode==='repeat'){autoIdx=0;playRow(autoQueue[0]);return}");
            sb.AppendLine("      stopAll();return}");
            sb.AppendLine("    playRow(autoQueue[autoIdx]);");
            // A manually started row simply ends: its time is banked and its highlight cleared,
            // with no next row.
            sb.AppendLine("  } else { stopTiming(); }");
            sb.AppendLine("  updLeft();");
            sb.AppendLine("});");
            // Fisher–Yates shuffle in place: each position i, from the end down, swaps with a
            // random j in 0..i.
            sb.AppendLine("function shuffle(a){for(let i=a.length-1;i>0;i--){const j=Math.floor(Math.random()*(i+1));[a[i],a[j]]=[a[j],a[i]]}}");
            sb.AppendLine("document.getElementById('autoBtn').addEventListener('click',function(){");
            sb.AppendLine("  if(autoQueue){stopAll();return}");
            // The queue is a snapshot of the current rows sorted by Order. A blank, zero or
            // non-numeric Order sorts last as 1e9, and equal values keep their table order.
            sb.AppendLine("  autoQueue=[...tb.rows].sort((a,b)=>(parseInt(a.querySelector('.ord').value)||1e9)-(parseInt(b.querySelector('.ord').value)||1e9));");
            // With an empty table there is nothing to play, so Auto-Play stays off.
            sb.AppendLine("  if(autoQueue.length===0){autoQueue=null;return}");
            // Random mode shuffles once at start, replacing the Order sequence.
            sb.AppendLine("  if(document.getElementById('modeSel').value==='random')shuffle(autoQueue);");
            sb.AppendLine("  autoIdx=0;");
            sb.AppendLine("  this.textContent='STOP'; this.classList.add('playing');");
            sb.AppendLine("  playRow(autoQueue[0]);");
            sb.AppendLine("  updLeft();");
            sb.AppendLine("});");
            sb.AppendLine("");
            sb.AppendLine("function copyName(f,btn){");
            // Only the text after the last '/' is copied. For example, "media/a.mp3" gives
            // "a.mp3", while a path without '/' is copied whole.
            sb.AppendLine("  const name=f.split('/').pop();");
            // Success is shown by briefly replacing the button text with OK for 900 ms.
            sb.AppendLine("  const done=()=>{const t=btn.textContent;btn.textContent='OK';setTimeout(()=>btn.textContent=t,900)};");
            // The Clipboard API is used when present. If it is missing or rejects, the fallback
            // selects a temporary textarea and uses execCommand('copy').
            sb.AppendLine("  if(navigator.clipboard&&navigator.clipboard.writeText){navigator.clipboard.writeText(name).then(done,()=>fb())}");
            sb.AppendLine("  else fb();");
            sb.AppendLine("  function fb(){const ta=document.createElement('textarea');ta.value=name;document.body.appendChild(ta);");
            sb.AppendLine("    ta.select();try{document.execCommand('copy');done()}catch(e){}document.body.removeChild(ta)}");
            sb.AppendLine("}");
            sb.AppendLine("");
            sb.AppendLine("function delRow(tr){");
            // Deleting the playing row ends Auto-Play entirely, because stopAll clears autoQueue.
            // The queue adjustment below therefore applies only to other rows.
            sb.AppendLine("  if(tr===activeRow)stopAll();");
            // Removing a queued row that comes before autoIdx shifts the index back by one, so
            // autoIdx still points at the row now playing.
            sb.AppendLine("  if(autoQueue){const qi=autoQueue.indexOf(tr);if(qi>=0){autoQueue.splice(qi,1);if(qi<autoIdx)autoIdx--;}}");
            // The row's position is recorded before removal so Undo can put it back. Its stored
            // record is left untouched.
            sb.AppendLine("  deleted.push({tr:tr,idx:[...tb.rows].indexOf(tr)});");
            sb.AppendLine("  tr.remove(); renum(); updLeft();");
            sb.AppendLine("}");
            sb.AppendLine("document.getElementById('undoBtn').addEventListener('click',()=>{");
            // Undo restores the most recent deletion first. The saved index is clamped, so a row
            // deleted at index 5 when only 3 rows remain is appended at the end.
            sb.AppendLine("  const d=deleted.pop(); if(!d)return;");
            sb.AppendLine("  const at=Math.min(d.idx,tb.rows.length);");
            sb.AppendLine("  tb.insertBefore(d.tr,tb.rows[at]||null); renum(); updLeft();");
            sb.AppendLine("});");
            sb.AppendLine("window.addEventListener('beforeunload',e=>{");
            // Closing the page banks the playing row's time first. Pending deletions then trigger
            // the browser's leave-page confirmation through preventDefault and returnValue.
            sb.AppendLine("  stopTiming();");
            sb.AppendLine("  if(deleted.length>0){e.preventDefault();e.returnValue=''}");
            sb.AppendLine("});");
            sb.AppendLine("");
            sb.AppendLine("document.getElementById('arrangeBtn').addEventListener('click',()=>{");
            // Appending existing rows moves them rather than copying them, so the table ends up in
            // Order sequence, with ties keeping their current order.
            sb.AppendLine("  const rows=[...tb.rows];");
            sb.AppendLine("  rows.sort((a,b)=>(parseInt(a.querySelector('.ord').value)||1e9)-(parseInt(b.querySelector('.ord').value)||1e9));");
            sb.AppendLine("  rows.forEach(r=>tb.appendChild(r)); renum();");
            sb.AppendLine("});");
            sb.AppendLine("");
            sb.AppendLine("let drag=null;");
            // While dragging, the dragged row is placed before or after the row under the pointer,
            // depending on whether the pointer is in its upper or lower half. Preventing
            // dragover's default allows the drop, and dragging never changes the Order inputs.
            sb.AppendLine("tb.addEventListener('dragstart',e=>{drag=e.target.closest('tr');if(drag)drag.classList.add('dragging')});");
            sb.AppendLine("tb.addEventListener('dragend',()=>{if(drag){drag.classList.remove('dragging');drag=null;renum()}});");
            sb.AppendLine("tb.addEventListener('dragover',e=>{e.preventDefault();const o=e.target.closest('tr');");
            sb.AppendLine("  if(!o||o===drag)return;const rc=o.getBoundingClientRect();");
            sb.AppendLine("  const after=(e.clientY-rc.top)>rc.height/2;tb.insertBefore(drag,after?o.nextSibling:o)});");
            sb.AppendLine("");
            // The first Time Left is shown before any metadata arrives, so it counts 0 for every
            // row until updLeft runs again as durations load.
            sb.AppendLine("render();");
            sb.AppendLine("updLeft();");
            sb.AppendLine("</script></body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// Moves the tile to the front of the trail without duplicating it and keeps at most three
        /// entries. For example, [5,2,8] touched with 2 becomes [2,5,8]; touched with 9 it becomes
        /// [9,5,2], dropping 8.
        /// </summary>
        private void TouchFocusTrail(AudioTile tile)
        {
            _focusTrail.Remove(tile.TileIndex);
            _focusTrail.Insert(0, tile.TileIndex);
            // After an insert the list holds at most four entries, so removing index 3 is enough
            // to restore the limit of three.
            if (_focusTrail.Count > 3)
                _focusTrail.RemoveAt(3);
            ApplyFocusTrail();
        }

        /// <summary>
        /// Repaints every tile on each call, so tiles that dropped out of the trail return to the
        /// default border. Position 0 is red and thick, position 1 grey and thick, position 2 grey
        /// and thin, and anything else default.
        /// </summary>
        private void ApplyFocusTrail()
        {
            foreach (var t in TilesHost.Children.OfType<AudioTile>())
            {
                switch (_focusTrail.IndexOf(t.TileIndex))
                {
                    case 0:
                        t.BorderBrush     = _trailRed;
                        t.BorderThickness = new Thickness(3);
                        break;
                    case 1:
                        t.BorderBrush     = _trailGrey;
                        t.BorderThickness = new Thickness(3);
                        break;
                    case 2:
                        t.BorderBrush     = _trailGrey;
                        t.BorderThickness = new Thickness(1);
                        break;
                    default:
                        t.BorderBrush     = _tileDefaultBrush;
                        t.BorderThickness = new Thickness(1);
                        break;
                }
            }
        }

        // ── Quick-Rename ──────────────────────────────────────────────

        /// <summary>
        /// Show the quick-rename entry box and give it keyboard focus.
        /// Rename targets the audio tile at the given position, falling
        /// back to the last occupied tile.
        /// </summary>
        public void ShowQuickRenameEntry(int savedTilePos = -1)
        {
            // The default of -1, like any non-positive value, makes QuickRenameTargetTile fall
            // back to the highest occupied tile.
            _quickRenameTargetPos = savedTilePos;
            QuickRenameBorder.Visibility = Visibility.Visible;
            QuickRenameBox.Text = string.Empty;

            // Pre-fill with the current label if one exists
            try
            {
                // A failed lookup is swallowed so the box still opens, just without a pre-filled
                // label.
                var target = QuickRenameTargetTile();
                if (target != null && !string.IsNullOrWhiteSpace(target.UserLabel))
                    QuickRenameBox.Text = target.UserLabel;
            }
            catch { }

            QuickRenameBox.Focus();
            Keyboard.Focus(QuickRenameBox);
            // The text is selected so that typing replaces a pre-filled label instead of appending
            // to it.
            QuickRenameBox.SelectAll();

            // Guard against a focus race: something (the Ctrl+J callback,
            // a tile re-render) can briefly take keyboard focus just after
            // we set it. If the box has no focus a moment later and is
            // still empty, reclaim it so typing always lands in the box.
            AssertQuickRenameFocus();
        }

        /// <summary>
        /// Re-assert keyboard focus on the quick-rename box shortly
        /// after it was shown, in case another element stole it.
        /// </summary>
        private void AssertQuickRenameFocus()
        {
            // A one-shot timer that stops itself on its first tick, 250 ms later. DispatcherTimer
            // ticks on the UI thread, so it can touch the controls directly.
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            timer.Tick += (_, __) =>
            {
                timer.Stop();
                // Focus is reclaimed only if the box is still open, unfocused and empty. If the
                // user has typed or the box was pre-filled, focus is left alone.
                if (QuickRenameBorder.Visibility == Visibility.Visible
                    && !QuickRenameBox.IsKeyboardFocused
                    && string.IsNullOrEmpty(QuickRenameBox.Text))
                {
                    QuickRenameBox.Focus();
                    Keyboard.Focus(QuickRenameBox);
                    Logger.Log("[QuickRename] Focus re-asserted after being stolen");
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Returns the occupied tile with the highest TileIndex, or null when no tile has a
        /// non-blank FilePath.
        /// </summary>
        private AudioTile? LastOccupiedTile() =>
            TilesHost.Children.OfType<AudioTile>()
                .Where(t => !string.IsNullOrWhiteSpace(t.FilePath))
                .OrderByDescending(t => t.TileIndex)
                .FirstOrDefault();

        private AudioTile? QuickRenameTargetTile()
        {
            // Only a positive saved position is looked up. A missing or empty tile at that
            // position also falls back to the last occupied tile.
            if (_quickRenameTargetPos > 0)
            {
                var tile = TilesHost.Children.OfType<AudioTile>()
                    .FirstOrDefault(t => t.TileIndex == _quickRenameTargetPos);
                if (tile != null && !string.IsNullOrWhiteSpace(tile.FilePath))
                    return tile;
            }
            return LastOccupiedTile();
        }

        private void QuickRenameBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the box without renaming and clears the saved target. Marking the
            // event handled stops the key from reaching other handlers.
            if (e.Key == Key.Escape)
            {
                QuickRenameBox.Text = string.Empty;
                QuickRenameBorder.Visibility = Visibility.Collapsed;
                _quickRenameTargetPos = -1;
                Keyboard.ClearFocus();
                e.Handled = true;
                return;
            }

            // Keys other than Enter and Escape pass through for normal text editing.
            if (e.Key != Key.Enter) return;

            var label = QuickRenameBox.Text?.Trim() ?? string.Empty;
            // A blank or whitespace-only label is ignored, and the box stays open.
            if (label.Length == 0) return;

            // The target is resolved again at commit time, so tiles filled or cleared since the
            // box opened are taken into account.
            var target = QuickRenameTargetTile();
            if (target == null)
            {
                LblStatus.Text = "No saved tile to rename.";
                return;
            }

            target.UserLabel = label;
            LblStatus.Text = $"Tile {target.TileIndex} renamed to '{label}'.";
            Logger.Log($"[AudioGroupPreview] Quick-rename: tile {target.TileIndex} → '{label}'");

            // Closes the box with the same reset as Escape, so the next ShowQuickRenameEntry
            // starts from a fresh position.
            QuickRenameBox.Text = string.Empty;
            QuickRenameBorder.Visibility = Visibility.Collapsed;
            _quickRenameTargetPos = -1;
            Keyboard.ClearFocus();
            e.Handled = true;
        }

        private void QuickRenameClearBtn_Click(object sender, RoutedEventArgs e)
        {
            // Empties the box and refocuses it, keeping the saved target position for the next
            // Enter.
            QuickRenameBox.Text = string.Empty;
            QuickRenameBox.Focus();
            Keyboard.Focus(QuickRenameBox);
        }
    }
}
