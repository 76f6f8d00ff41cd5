/*
 * Runs a small sprite-particle effect. Each Update call lets the emit timer release one particle
 * per 200 elapsed frames at the plug's position. It then ages every live particle, recolours and
 * fades it over a 60-frame life, and writes its quad into the base mesh buffers before m_verts is
 * pushed to the mesh. Particles sit in one 16-slot Block, where a frame of float.MaxValue marks a
 * free slot.
 */
namespace eel{
using UnityEngine;
internal class EeL_btl_start_01p10 : rhyme.rymFXParticle2Base{
private class Ptcl{
public Vector3 pos;
public Vector3 init_pos;
/// <summary>
/// float.MaxValue marks a free slot. A negative value marks a particle just emitted with that many
/// frames of overshoot, which update turns into a positive age on its first pass.
/// </summary>
public float frame = float.MaxValue;
public Ptcl(){}
}//class Ptcl
//
private class Block{
public int use_count;
public int idx_top;
public Ptcl[] ptcls = new Ptcl[16];
/// <summary>
/// idx_top is the block's first vertex index, so with four vertices per slot block i starts at
/// i*16*4.
/// </summary>
public Block(int idx){
idx_top = idx;
for(int i=0;i<ptcls.Length;i++) ptcls[i] = new Ptcl();
}//Block()
}//class Block
//
private Block[] m_blocks = new Block[1];
public EeL_btl_start_01p10():base(10){
}//cons
//
public override void Init(){
m_max_ptcl_num = 1;
// The corners select the texture cell from u 0.5 to 0.75 and v 0.25 to 0.5, one quarter step each
// way.
Vector2[] uvs = {
new Vector2(0.25f*2f,0.25f*1f),new Vector2(0.25f*3f,0.25f*1f),
new Vector2(0.25f*2f,0.25f*2f),new Vector2(0.25f*3f,0.25f*2f)
};
SetTwoColors(new Color(1f,1f,0.502935f,0f),1.0f,2.0f);
InitMesh(16,new Color(1f,1f,1f,1f)*m_plug.real_color,uvs);
for(int i=0;i<1;i++) m_blocks[i] = new Block(i*16*4);
}//Init()
//
public override void Update(Camera camera,float elapsed_frame){
// The particle pass writes m_verts first, and the assignment below then uploads those positions.
// Unity copies the array on assignment, so later edits need another assignment.
updateParticles(elapsed_frame,m_fx.GetCurFrame(),true);
m_mesh.vertices = m_verts;
}//Update()
//
private void updateParticles(float elapsed_frame,float cur_frame,bool enable_skip){
float ef = cur_frame-m_plug.start;
bool b_enable = m_plug.IsEnable(cur_frame);
// The closing break makes this loop run at most once per call. Emission also needs the plug
// enabled at the current frame and CanEmit to return true.
while(b_enable==true&&CanEmit()==true){
m_emit_frame -= elapsed_frame;
// Example: m_emit_frame 1 with elapsed 3 becomes -2, so one particle is emitted 2 frames late and
// the timer ends at 198. If elapsed exceeds 200, the do loop emits several.
if(m_emit_frame>0f) break;
Vector3 pos = m_plug.transform.position;
do{
float ef2 = ef;
float t = ef2/m_plug.frame_num;
float f = -m_emit_frame;
// An overshoot past the 60-frame life would already be dead, so no slot is taken, but the timer
// still advances by 200.
if(f<=60.0f){
Ptcl ptcl = null;
int x = m_find_x;
int y = m_find_y;
int rest = 16;
// Scans up to 16 slots for a free one. With a single block y always wraps to 0, and if every slot
// is busy ptcl stays null and the emission is lost.
while(rest>0){
Block block = m_blocks[y];
while(x<16){
if(block.ptcls[x].frame==float.MaxValue){
ptcl = block.ptcls[x];
block.use_count++;
m_active_num++;
m_find_x = x+1;
m_find_y = y;
rest = 0;
break;
}//if
x++;
rest--;
}//while
x = 0;
if(++y>=1) y = 0;
}//while
m_find_x = x;
m_find_y = y;
if(ptcl!=null){
// The overshoot is stored as a negative age so update uses it directly instead of adding
// elapsed_frame.
ptcl.frame = -f;
ptcl.init_pos = pos;
ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0f;
}//if
}//if
m_emit_frame += 200.0f;
}while(m_emit_frame<=0.0f);
break;
}//while
update(elapsed_frame);
}//updateParticles()
//
private void update(float elapsed_frame){
Vector3 offset,wscale,pos,sprite1,sprite2;
Quaternion quaternion;rhyme.rymMatrix3x3 matrix;
bool b_trs = GetTRS(out offset,out quaternion,out wscale,out matrix,out pos,out sprite1,out sprite2);
bool apply_frame = (elapsed_frame>0f);
Color rc = m_plug.real_color;
Color color = new Color();
m_update_color = true;
// The two sprite edge vectors, 90 units along x and along y, are scaled by world scale and rotated
// by the plug matrix once, then shared by every quad.
Vector3 rotate1 = new Vector3(90f,0f,0f);
Vector3 rotate2 = new Vector3(0f,90f,0f);
rotate1 *= wscale.x;
rotate2 *= wscale.y;
matrix.GetRotate(out rotate1,ref rotate1);
matrix.GetRotate(out rotate2,ref rotate2);
sprite1 = rotate1;
sprite2 = rotate2;
Vector2[] uvs = m_uvs;
Color[] colors = m_colors;
foreach(Block block in m_blocks){
if(block==null) break;
if(block.use_count<=0) continue;
// jj counts the live particles still to visit, so the slot scan stops after the last one.
int jj = block.use_count;
for(int j=15;j>=0;j--){
Ptcl ptcl = block.ptcls[j];
if(ptcl.frame==float.MaxValue) continue;
// Slot j owns four consecutive vertices starting at idx_top + 4*j.
int idx = block.idx_top+(j<<2);
float x;
float sec;
if(apply_frame==true){
float apply_frame2;
if(ptcl.frame>=0.0f){
apply_frame2 = elapsed_frame;
ptcl.frame += apply_frame2;
}//if
else{
apply_frame2 = -ptcl.frame;
ptcl.frame = apply_frame2;
}//else
// Past 60 frames the quad is cleared, the slot is freed, and both counters drop. Frame exactly 60
// is still drawn, at zero alpha.
if(ptcl.frame>60.0f){
ClearVtx(idx);
ptcl.frame = float.MaxValue;
block.use_count--;
m_active_num--;
if(--jj==0) break;
continue;
}//if
sec = ptcl.frame;x = sec*(1f/60.0f);
}//if
else{
sec = ptcl.frame;x = sec*(1f/60.0f);
}//else
float colr,colg,colb,cola;
float time;
time = x;
// Colour follows the normalised age x = frame/60. In the first tenth, green rises from 0.252446 to
// 0.502935 and blue from 0 to 0.502935, with red at 1. After that, red falls to 0, green returns
// to 0.252446 and blue climbs to 1. Example: frame 30 gives x 0.5 and time 0.444, so rgb is about
// 0.556, 0.392, 0.724, each scaled by real_color.
if(time<0.1f){
time *= 10f;
colr = 1f;
colg = 0.252446f+0.250489f*time;
colb = 0.502935f*time;
}//if
else{
time = (time-0.1f)*(1f/0.9f);
colr = 1f-time;
colg = 0.502935f+-0.250489f*time;
colb = 0.502935f+0.497065f*time;
}//else
color.r = rc.r*colr;
color.g = rc.g*colg;
color.b = rc.b*colb;
time = x;
// Alpha holds at 1 for the first 15 frames, then falls linearly to 0 at frame 60. Frame 30 gives
// time 0.333 and alpha 0.667.
if(time<0.25f){
time *= 4f;
cola = 1f;
}//if
else{
time = (time-0.25f)*(1f/0.75f);
cola = 1f-time;
}//else
color.a = rc.a*cola;
if(b_trs==true){
pos.x = ptcl.pos.x*wscale.x;
pos.y = ptcl.pos.y*wscale.y;
pos.z = ptcl.pos.z*wscale.z;
}//if
else pos = ptcl.pos;
matrix.GetRotate(out pos,ref pos);
pos.x += offset.x;
pos.y += offset.y;
pos.z += offset.z;
pos.x -= offset.x;
pos.y -= offset.y;
pos.z -= offset.z;
SetVtxPos(idx,ref pos,ref sprite1,ref sprite2);
SetVtxColor(colors,idx,ref color);
if(--jj==0) break;
}//for
}//foreach
}//update()
}//class
}//namespace
