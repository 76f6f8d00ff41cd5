/*
 * Draws a camera-facing glow quad at the emitter that grows fivefold and shifts colour while
 * fading over 15 frames. Update runs UpdateParticleGeometry, which spawns from a 30-frame timer,
 * then UpdateParticlePos, which ages and writes each live particle's quad before the vertices and
 * UVs go to the mesh. Free slots carry frame == float.MaxValue, and Block.use_count tracks the
 * live slots in the one 16-slot block.
 */
using UnityEngine;
using System;
using rhyme;
namespace eel {
class	EeL_raid_slayeraura_00p2 : rymFXParticle2Base	{
/// <summary>
/// pos is never changed after spawning, so the quad stays at the emitter.
/// </summary>
private class Ptcl {
public Vector3 pos;
public Vector3 init_pos;
public UInt32  unique;
public float   frame	=	float.MaxValue;
};
private class Block {
public int      use_count;
public int      idx_top;
public Ptcl[]   ptcls	=	new Ptcl[16];
public	Block ( int idx ) {
idx_top	=	idx;
for ( int i = 0; i < 16; ++i ) {
ptcls[i]	=	new Ptcl();
}
}
};
private Block[] m_blocks	=	new Block[1];
public	EeL_raid_slayeraura_00p2  ()
	: base ( 2 ) {
}
public	override void Init ()	{
//  発生最大数
m_max_ptcl_num	=	1;
//   色だけ決まってるんだよね
SetTwoColors ( new Color ( 1, 0.565558f, 0.127202f, 1 ), 1, 2 );
InitMesh ( 16, new Color (1, 1, 1, 1 ) * m_plug.real_color, new Vector2[] { new Vector2(), new Vector2(), new Vector2(), new Vector2() });
for ( int i = 0; i < 1; ++i ) {
m_blocks[i]	=	new Block ( 64 * i );
}
}
public override void	Update	(	Camera camera, float elapsed_frame )	{
UpdateParticleGeometry ( elapsed_frame, m_fx.GetCurFrame(), true );
m_mesh.vertices	=	m_verts;
m_mesh.uv	=	m_uvs;
}
private	void	UpdateParticleGeometry	(	float elapsed_frame, float cur_frame, bool enable_skip )	{
var elapsed_fx_frame	=	cur_frame - m_plug.start;
var d	=	m_plug.IsEnable ( cur_frame );
if ( d ) {
if ( CanEmit () )	{
m_emit_frame	-=	elapsed_frame;
if ( m_emit_frame <= 0.0f ) {
var mtx_wld	=	m_plug.transform.position;
while ( m_emit_frame <= 0.0f  ) {
var    t_frame	=	elapsed_fx_frame;
var	   t_ratio	=	t_frame / m_plug.frame_num;
var emit_frame	=	-m_emit_frame;
{
// m_emit_count is raised here and never lowered in this code, so once it reaches 1 no more
// particles spawn; a spawn more than 15 frames late is dropped without counting.
if ( emit_frame <= 15 && m_emit_count < 1 )	{
++m_emit_count;
Ptcl	free_ptcl	=	null;
var i_index	=	m_find_x;
var j_index = m_find_y;
var limit	=	16;
while ( limit > 0 ) {
var block	=	m_blocks[j_index];
while ( i_index < 16 ) {
if ( block.ptcls[i_index].frame == Single.MaxValue )	{
free_ptcl	=	block.ptcls[i_index];
++block.use_count;
++m_active_num;
m_find_x	=	i_index + 1;
m_find_y	=	j_index;
limit	=	0;
break;
}
++i_index;
--limit;
}
i_index	=	0;
if ( ++j_index >= 1 ) {
j_index	=	0;
}
}
m_find_x	=	i_index;
m_find_y	=	j_index;
if ( free_ptcl != null ) {
free_ptcl.frame	=	-emit_frame;
free_ptcl.init_pos	=	mtx_wld;
free_ptcl.pos.x	=	free_ptcl.pos.y	=	free_ptcl.pos.z	=	0.0f;
free_ptcl.unique	=	m_rand.GetUIntMax ();
}
}	//	if
}	//	if
// One pass runs per 30 frames of lag, and later passes spawn nothing once the count check fails.
m_emit_frame	+=	30;
}	//	while
}
}
}
UpdateParticlePos ( elapsed_frame );
}
private	void	UpdateParticlePos	(	float	elapsed_frame )	{
Vector3	mtx_wld_pos, mtx_wld_scl, mtx_pos, mtx_right, mtx_up;
Quaternion	mtx_rot;
rymMatrix3x3	mtx_wld_rt;
var mtx_mode	=	GetTRS ( out mtx_wld_pos, out mtx_rot, out mtx_wld_scl, out mtx_wld_rt, out mtx_pos, out mtx_right, out mtx_up );
var frame_enable	=	elapsed_frame > 0.0f;
var	vec_origin	=	new Vector2(	0, 0 );
var	vec_one	=	new Vector2(	1, 1 );
var	vtx_uv0	=	new Vector2();
var	vtx_uv1	=	new Vector2();
var	mtl_real_color	=	m_plug.real_color;
var	vtx_col	=	new Color();
m_update_color	=	true;
Vector3    cam_right, cam_up;
{
// The fixed quaternion has only x and w components, so it tilts the quad about the camera's x axis
// before Rot2Vec yields cam_right and cam_up.
var	cam_rot	=	rymFXObject._cam_rot * new Quaternion ( 0.608761f, 0, 0, 0.793353f );
Rot2Vec ( out	cam_right, out	cam_up, ref	cam_rot );
}
var scale	=	new Vector3 ( 1, 1, 1 );
var uvs	=	m_uvs;
var cols	=	this.m_colors;
var blocks	=	m_blocks;
for ( int i = 0, i_num = blocks.Length; i < i_num; ++i )	{
var block	=	blocks[i];
if ( block == null )	break;
if ( block.use_count <= 0 ) continue;
var count	=	block.use_count;
for ( int j = 15; j >= 0; --j ) {
var	ptcl	=	block.ptcls[j];
if ( ptcl.frame == Single.MaxValue ) continue;
var vtx_index	=	block.idx_top + ( j << 2 );
float	frame,t,p;
if ( frame_enable )	{
if ( ptcl.frame >= 0 ) {
p	=	elapsed_frame;
ptcl.frame	+=	p;
} else {
p	=	-ptcl.frame;
ptcl.frame	=	p;
}
// After 15 frames the quad is cleared and the slot freed.
if ( ptcl.frame > 15 ) {
ClearVtx ( vtx_index );
ptcl.frame	=	Single.MaxValue;
--block.use_count;
--m_active_num;
if (--count == 0 )	break;
continue;
}
frame	=	ptcl.frame;
// 0.066667 is about 1/15, mapping the life onto t from 0 to 1.
t	=	frame * 0.066667f;
}
else
{
frame	=	ptcl.frame;
t	=	frame * 0.066667f;
}
mtx_right	=	cam_right;
mtx_up	=	cam_up;
float	s,u;
{
var _t	=	t;
{
// Both axes scale linearly from 1 to 5; at t = 0.5 the quad is 3 times its base size.
s	=	1.000f+4.000f*_t;
u	=	1.000f+4.000f*_t;
}
scale.x	=	s;
scale.y	=	u;
}
float	r,g,b;
{
var _t	=	t;
{
// Red and green fall to about 0.63 and 0.25 of the material colour while blue rises from 0 to
// full, reusing s and u as temporaries; alpha then falls as 1 - t squared.
s	=	1.000f+(-0.37182f  )*_t;
u	=	1.000f+(-0.747554f )*_t;
r	=	_t;
}
vtx_col.r	=	mtl_real_color.r * s;
vtx_col.g	=	mtl_real_color.g * u;
vtx_col.b	=	mtl_real_color.b * r;
}
{
var _t	=	t;
{
_t	*=	_t;
b	=	1.000f+(-1.000f   )*_t;
}
vtx_col.a	=	mtl_real_color.a * b;
}
// Bits 16 and 17 of the random unique value mirror the texture horizontally and vertically per
// particle.
if ((ptcl.unique & 1<<16) == 0 )	{
vtx_uv0.x	=	vec_one.x;
vtx_uv1.x	=	vec_origin.x;
}
else
{
vtx_uv0.x	=	vec_origin.x;
vtx_uv1.x	=	vec_one.x;
}
if ((ptcl.unique & 1<<17) == 0 )	{
vtx_uv0.y	=	vec_one.y;
vtx_uv1.y	=	vec_origin.y;
}
else
{
vtx_uv0.y	=	vec_origin.y;
vtx_uv1.y	=	vec_one.y;
}
if ( mtx_mode )	{
mtx_pos	=	new Vector3 ( ptcl.pos.x * mtx_wld_scl.x, ptcl.pos.y * mtx_wld_scl.y, ptcl.pos.z * mtx_wld_scl.z );
}	else	{
mtx_pos	=	ptcl.pos;
}
mtx_wld_rt.GetRotate ( out mtx_pos, ref mtx_pos );
// Adding and then removing the world position leaves the rotated offset relative to the emitter,
// which is the space the vertices are written in.
mtx_pos.x	+=	mtx_wld_pos.x;
mtx_pos.y	+=	mtx_wld_pos.y;
mtx_pos.z	+=	mtx_wld_pos.z;
mtx_pos.x	-=	mtx_wld_pos.x;
mtx_pos.y	-=	mtx_wld_pos.y;
mtx_pos.z	-=	mtx_wld_pos.z;
{
var	mtx_scale_x	=	scale.x * mtx_wld_scl.x;
var	mtx_scale_y	=	scale.y * mtx_wld_scl.y;
mtx_right.x	*=	mtx_scale_x;
mtx_right.y	*=	mtx_scale_x;
mtx_right.z	*=	mtx_scale_x;
mtx_up.x	*=	mtx_scale_y;
mtx_up.y	*=	mtx_scale_y;
mtx_up.z	*=	mtx_scale_y;
SetVtxPos ( vtx_index, ref mtx_pos, ref mtx_right, ref mtx_up );
SetVtxUV ( uvs, vtx_index, ref vtx_uv0, ref vtx_uv1 );
SetVtxColor ( cols, vtx_index, ref vtx_col );
if (--count == 0 )	break;	
}
}       //	for j
}       //	for i
}       //	UpdateParticlePos
}
}
