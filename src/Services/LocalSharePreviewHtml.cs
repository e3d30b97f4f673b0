/*
 * Holds one self-contained page that fetches a board as JSON from its own path plus "/data" and
 * draws it read-only. Items whose Type is not one of seven listed kinds are dropped; non-finite
 * coordinates become 0, and a missing width or height becomes 200 or 120. Cards are shifted so the
 * leftmost and topmost edges sit 40 pixels in, and the board is at least 520 by 360. A single
 * camera object holds scale and offset, and the fit and zoom buttons, the wheel and dragging all
 * write to it and then repaint. The buttons stay disabled until data arrives, and any error while
 * loading or drawing replaces the board with a notice.
 */
namespace Corkboard.Services;

// The page served for a shared board's read-only preview; it loads the board from "<route>/data"
// and lays out its cards on a pannable, zoomable canvas.
internal static class LocalSharePreviewHtml
{
    /// <summary>
    /// Worked numbers: cards at X=100 and X=500, each 200 wide, give minX 100 and a board width of
    /// max(520, 600+80) = 680, with card lefts at 40 and 440. Fitting never scales above 1 and
    /// leaves 56 pixels spare on each axis, and a resize re-fits only if nothing has zoomed or
    /// dragged since the last fit. zoomAt clamps the scale to 0.01 through 3 and keeps the point
    /// under the pointer still: at scale 1, x = -340 and pointer 100, a 1.12 step gives x = 100 -
    /// 440×1.12 = -392.8. A photo with CropW 0.5 and CropX 0.25 is drawn at 200% width, shifted
    /// left by 50%.
    /// </summary>
    internal const string Document = """
<!doctype html><html lang="en"><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1"><title>Tabletop preview</title><style>
*{box-sizing:border-box}html,body{margin:0;width:100%;height:100%;overflow:hidden;background:#151412;color:#eee;font:13px Inter,system-ui}.top{height:52px;display:flex;align-items:center;gap:24px;padding:0 18px;background:#191817;border-bottom:1px solid #302d29;font-weight:600}.top b{flex-shrink:0}.top strong{min-width:0;overflow:hidden;text-overflow:ellipsis;white-space:nowrap}.top span{margin-left:auto;color:#98938c;font-size:11px;white-space:nowrap}.canvas{height:calc(100% - 52px);overflow:hidden;position:relative;touch-action:none;background-image:radial-gradient(#302d29 1px,transparent 1px);background-size:20px 20px;cursor:grab}.canvas.dragging{cursor:grabbing}.world{position:absolute;left:50%;top:50%;transform-origin:0 0}.board{position:absolute;overflow:hidden;background:#1d1b18;border:1px solid #37332f;border-radius:12px;box-shadow:0 25px 70px #0009}.item{position:absolute;overflow:hidden}.item img,.item video{display:block;width:100%;height:100%;object-fit:cover}.item video{cursor:auto}.note{padding:12px 14px;background:#2a2724;border-radius:12px;line-height:1.21;white-space:pre-wrap}.text{padding:4px 6px;line-height:1.21;white-space:pre-wrap;overflow:visible}.pdf{display:grid;place-items:center;background:#25231f;color:#aaa59e}.link{padding:12px;background:#24221f;border:1px solid #393631}.link b,.link span{display:block;overflow:hidden;text-overflow:ellipsis;white-space:nowrap}.link span{margin-top:5px;color:#aaa59e;font-size:11px}.dock{position:absolute;left:50%;bottom:18px;transform:translateX(-50%);padding:5px;background:#211f1ddd;border:1px solid #393531;border-radius:18px;cursor:auto}button{background:transparent;border:0;color:#eee;width:32px;height:28px;border-radius:12px;font-size:16px;cursor:pointer}button:hover{background:#37322e}button:focus-visible{outline:2px solid #aaa59e;outline-offset:1px}button:disabled{opacity:.4;cursor:default}#zoom{display:inline-block;width:42px;text-align:center;color:#aaa;font-size:11px}.message{position:absolute;top:50%;left:50%;transform:translate(-50%,-50%);padding:18px 24px;border:1px solid #393531;border-radius:12px;background:#211f1d;color:#b9b4ad;text-align:center}@media(max-width:600px){.top{gap:16px;padding:0 14px}.top span{display:none}}
</style><header class="top"><b>Tabletop</b><strong id="title">Shared board</strong><span>Read-only preview</span></header><main class="canvas" id="canvas"><div class="world" id="world"><section class="board" id="board"></section></div><nav class="dock" aria-label="Board navigation"><button id="fit" type="button" title="Fit board" aria-label="Fit board" disabled>⛶</button><button id="out" type="button" title="Zoom out" aria-label="Zoom out" disabled>−</button><span id="zoom">100%</span><button id="in" type="button" title="Zoom in" aria-label="Zoom in" disabled>+</button></nav></main><script>
const canvas=document.querySelector('#canvas'),world=document.querySelector('#world'),board=document.querySelector('#board'),zoomLabel=document.querySelector('#zoom');
const fitButton=document.querySelector('#fit'),inButton=document.querySelector('#in'),outButton=document.querySelector('#out');
const route=location.pathname.replace(/\/$/,'');
const finite=(value,fallback=0)=>Number.isFinite(value)?value:fallback;
const color=value=>{
    if(typeof value!=='string')return '';
    if(/^#[0-9a-f]{3}$|^#[0-9a-f]{6}$/i.test(value))return value;
    // Saved WPF colors can use #AARRGGBB; CSS uses #RRGGBBAA.
    if(/^#[0-9a-f]{8}$/i.test(value))return '#'+value.slice(3)+value.slice(1,3);
    return '';
};
fetch(route+'/data').then(response=>{
    if(!response.ok)throw new Error('Preview unavailable');
    return response.json();
}).then(data=>{
    const name=String(data.Name||'Shared board');
    document.querySelector('#title').textContent=name;
    document.title=name+' · Tabletop';
    const types=new Set(['Photo','Gif','Video','Pdf','Note','Text','Link']);
    const items=(Array.isArray(data.Items)?data.Items:[]).filter(item=>item&&types.has(item.Type)).map(item=>({...item,X:finite(item.X),Y:finite(item.Y),W:Math.max(1,finite(item.W,200)),H:Math.max(1,finite(item.H,120))}));
    const bounds=items.reduce((b,i)=>({minX:Math.min(b.minX,i.X),minY:Math.min(b.minY,i.Y),maxX:Math.max(b.maxX,i.X+i.W),maxY:Math.max(b.maxY,i.Y+i.H)}),{minX:Infinity,minY:Infinity,maxX:-Infinity,maxY:-Infinity});
    const minX=items.length?bounds.minX:0,minY=items.length?bounds.minY:0;
    const width=items.length?Math.max(520,bounds.maxX-minX+80):520,height=items.length?Math.max(360,bounds.maxY-minY+80):360;
    board.style.width=width+'px';board.style.height=height+'px';
    for(const item of items){
        const card=document.createElement('article');
        card.className='item';
        Object.assign(card.style,{left:(item.X-minX+40)+'px',top:(item.Y-minY+40)+'px',width:item.W+'px',height:item.H+'px',zIndex:String(finite(item.Z))});
        if(item.Type==='Photo'||item.Type==='Gif'){
            const image=document.createElement('img');image.src=item.MediaDataUri||'';image.alt='';image.draggable=false;card.append(image);
            // A cropped photo: the whole picture is laid out behind the card so that the part it shows fills it.
            if(item.Type==='Photo'&&item.CropW>0&&item.CropH>0)Object.assign(image.style,{position:'absolute',maxWidth:'none',objectFit:'fill',width:(100/item.CropW)+'%',height:(100/item.CropH)+'%',left:(-100*finite(item.CropX)/item.CropW)+'%',top:(-100*finite(item.CropY)/item.CropH)+'%'});
        }else if(item.Type==='Video'){
            const video=document.createElement('video');video.src=item.VideoDataUri||'';video.controls=true;video.muted=true;video.preload='metadata';video.playsInline=true;card.append(video);
        }else if(item.Type==='Pdf'){
            card.classList.add('pdf');card.textContent='PDF document';
        }else if(item.Type==='Link'){
            card.classList.add('link');const title=document.createElement('b'),url=document.createElement('span');title.textContent=item.LinkTitle||item.LinkHost||'Link';url.textContent=item.LinkUrl||'';card.append(title,url);
        }else{
            card.classList.add(item.Type==='Note'?'note':'text');card.textContent=item.Text||'';
            // A text card as wide as its words has no width to break lines at.
            if(item.Type==='Text'&&item.AutoWidth)card.style.whiteSpace='pre';
            const foreground=color(item.TextColor),background=color(item.NoteColor);
            if(foreground)card.style.color=foreground;
            if(background&&item.Type==='Note')card.style.backgroundColor=background;
            if(Number.isFinite(item.FontSize))card.style.fontSize=Math.max(6,Math.min(144,item.FontSize))+'px';
            if(item.Bold)card.style.fontWeight='700';if(item.Italic)card.style.fontStyle='italic';if(item.Underline)card.style.textDecoration='underline';
            const alignment=String(item.Align||'').toLowerCase();if(['left','center','right','justify'].includes(alignment))card.style.textAlign=alignment;
            if(item.FontFamily)card.style.fontFamily=String(item.FontFamily);
        }
        board.append(card);
    }
    // Every control reads and updates the same camera, including pointer dragging.
    const camera={scale:1,x:0,y:0};let drag=null,fitted=true;
    const paint=()=>{world.style.transform=`translate(${camera.x}px,${camera.y}px) scale(${camera.scale})`;zoomLabel.textContent=Math.round(camera.scale*100)+'%'};
    const fit=()=>{camera.scale=Math.max(.01,Math.min(1,Math.max(1,canvas.clientWidth-56)/width,Math.max(1,canvas.clientHeight-56)/height));camera.x=-width*camera.scale/2;camera.y=-height*camera.scale/2;fitted=true;paint()};
    const zoomAt=(next,px=0,py=0)=>{next=Math.max(.01,Math.min(3,next));const ratio=next/camera.scale;camera.x=px-(px-camera.x)*ratio;camera.y=py-(py-camera.y)*ratio;camera.scale=next;fitted=false;paint()};
    fitButton.onclick=fit;inButton.onclick=()=>zoomAt(camera.scale*1.2);outButton.onclick=()=>zoomAt(camera.scale/1.2);
    for(const button of [fitButton,inButton,outButton])button.disabled=false;
    canvas.addEventListener('wheel',event=>{
        event.preventDefault();const rect=canvas.getBoundingClientRect();
        zoomAt(camera.scale*(event.deltaY<0?1.12:.89),event.clientX-rect.left-canvas.clientWidth/2,event.clientY-rect.top-canvas.clientHeight/2);
    },{passive:false});
    canvas.addEventListener('pointerdown',event=>{
        if(drag||event.button!==0&&event.button!==1||event.target.closest('video,button'))return;
        drag={id:event.pointerId,px:event.clientX,py:event.clientY};canvas.classList.add('dragging');canvas.setPointerCapture(event.pointerId);event.preventDefault();
    });
    canvas.addEventListener('pointermove',event=>{
        if(!drag||event.pointerId!==drag.id)return;
        camera.x+=event.clientX-drag.px;camera.y+=event.clientY-drag.py;drag.px=event.clientX;drag.py=event.clientY;fitted=false;paint();
    });
    const endDrag=event=>{if(drag&&event.pointerId===drag.id){drag=null;canvas.classList.remove('dragging');if(canvas.hasPointerCapture(event.pointerId))canvas.releasePointerCapture(event.pointerId)}};
    for(const event of ['pointerup','pointercancel','lostpointercapture'])canvas.addEventListener(event,endDrag);
    new ResizeObserver(()=>{if(fitted)fit()}).observe(canvas);fit();
}).catch(()=>{
    document.querySelector('#title').textContent='Preview unavailable';board.hidden=true;
    const message=document.createElement('p');message.className='message';message.setAttribute('role','alert');message.textContent='This preview is no longer available. Ask the owner to start a new session.';canvas.append(message);zoomLabel.textContent='—';
});
</script></html>
""";
}
