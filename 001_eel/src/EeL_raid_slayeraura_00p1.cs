/*
 * Simulates streak particles from a pool of 16 slots that fly from the emitter in random
 * directions, each stretched along its motion and fading over 10 frames. Update runs
 * UpdateParticleGeometry, which spawns on a one-per-frame timer, then UpdateParticlePos, which
 * ages, moves and writes each live particle's four vertices, before the vertices and UVs go to the
 * mesh. A slot is free when its frame equals float.MaxValue, and Block.use_count must match the
 * number of live slots, because both loops depend on these two values.
 */
using UnityEngine;
using System;
using rhyme;
namespace eel {
class	EeL_raid_slayeraura_00p1 : rymFXParticle2Base	{
/// <summary>
/// prev_pos.x or move_dir.x equal to float.MaxValue means nothing has been recorded yet for that
/// particle.
/// </summary>
private class Ptcl {
public Vector3 pos;
public Vector3 init_pos;
public Vector3 speed;
public float   scale_x;
public float   scale_y;
public UInt32  unique;
public Vector3 prev_pos;
public Vector3 move_dir;
public float   frame	=	float.MaxValue;
};
/// <summary>
/// Particle j owns the four vertices starting at idx_top + 4*j.
/// </summary>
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
public	EeL_raid_slayeraura_00p1 ()
	: base ( 1 ) {
}
public	override void Init ()	{
//  発生最大数
m_max_ptcl_num	=	10;
//   色だけ決まってるんだよね
SetTwoColors ( new Color ( 1, 0.502935f, 0, 1 ), 1, 1 );
InitMesh ( 16, new Color (1, 0, 1, 1 ) * m_plug.real_color, new Vector2[] { new Vector2(), new Vector2(), new Vector2(), new Vector2() });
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
// m_emit_frame counts down; each pass spawns one particle and adds 1, so a long step catches up:
// from 0.5 with elapsed_frame 3 it reaches -2.5 and spawns particles aged 2.5, 1.5 and 0.5, ending
// at 0.5.
m_emit_frame	-=	elapsed_frame;
if ( m_emit_frame <= 0.0f ) {
var mtx_wld	=	m_plug.transform.position;
while ( m_emit_frame <= 0.0f  ) {
var    t_frame	=	elapsed_fx_frame;
var	   t_ratio	=	t_frame / m_plug.frame_num;
var emit_frame	=	-m_emit_frame;
{
if ( emit_frame <= 10 )	{
Ptcl	free_ptcl	=	null;
var i_index	=	m_find_x;
var j_index = m_find_y;
var limit	=	16;
// Scans at most 16 slots from the m_find_x/m_find_y cursor; if none is free nothing spawns, but
// the timer still advances.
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
// A negative frame stores how late the particle was born; the next update turns it into that
// positive age and moves the particle by it.
free_ptcl.frame	=	-emit_frame;
free_ptcl.init_pos	=	mtx_wld;
free_ptcl.pos.x	=	free_ptcl.pos.y	=	free_ptcl.pos.z	=	0.0f;
free_ptcl.speed.x	=	m_rand.GetFloatSymmetry ();
free_ptcl.speed.y	=	m_rand.GetFloatSymmetry ();
free_ptcl.speed.z	=	m_rand.GetFloatSymmetry ();
free_ptcl.speed	=	free_ptcl.speed.normalized;
var scale_x	=	0.25f + m_rand.GetFloatSymmetry ( 0.1f );
var scale_y	=	2.0f + m_rand.GetFloatSymmetry ( 1.0f );
free_ptcl.scale_x	=	scale_x;
free_ptcl.scale_y	=	scale_y;
free_ptcl.unique	=	m_rand.GetUIntMax ();
free_ptcl.prev_pos.x	=	float.MaxValue;
free_ptcl.move_dir.x	=	float.MaxValue;
}
}	//	if
}	//	if
m_emit_frame	+=	1;
}	//	while
}
}
}
UpdateParticlePos ( elapsed_frame );
}
private	void	UpdateParticlePos	(	float	elapsed_frame )	{
Vector3	mtx_wld_pos, mtx_wld_scl, mtx_pos, mtx_up, mtx_dir;
Quaternion	mtx_rot;
rymMatrix3x3	mtx_wld_rt;
var mtx_mode	=	GetTRS ( out mtx_wld_pos, out mtx_rot, out mtx_wld_scl, out mtx_wld_rt, out mtx_pos, out mtx_up, out mtx_dir );
var frame_enable	=	elapsed_frame > 0.0f;
var	vec_origin	=	new Vector2(	0, 0 );
var	vec_one	=	new Vector2(	1, 1 );
var	vtx_uv0	=	new Vector2();
var	vtx_uv1	=	new Vector2();
var	mtl_real_color	=	m_plug.real_color;
var	vtx_col	=	new Color();
m_update_color	=	true;
vtx_col.g	=	0;
vtx_col.b	=	mtl_real_color.b;
var scale	=	new Vector3 ( 1, 1, 1 );
var uvs	=	m_uvs;
var cols	=	this.m_colors;
var blocks	=	m_blocks;
for ( int i = 0, i_num = blocks.Length; i < i_num; ++i )	{
var block	=	blocks[i];
if ( block == null )	break;
if ( block.use_count <= 0 ) continue;
var count	=	block.use_count;
// count starts as the block's live total and ends the loop once each live slot has been handled.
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
// Past 10 frames the quad is cleared and the slot returned to the pool.
if ( ptcl.frame > 10 ) {
ClearVtx ( vtx_index );
ptcl.frame	=	Single.MaxValue;
--block.use_count;
--m_active_num;
if (--count == 0 )	break;
continue;
}
frame	=	ptcl.frame;
t	=	frame * 0.1f;
// Each frame of age moves the particle 0.01 units along its unit-length speed.
p	*=	0.01f;
ptcl.pos.x	+=	ptcl.speed.x * p;
ptcl.pos.y	+=	ptcl.speed.y * p;
ptcl.pos.z	+=	ptcl.speed.z * p;
} else {
frame	=	ptcl.frame;
t	=	frame * 0.1f;
}
float	s_max, s_may;
{
var _t	=	t;
{
// With t squared, width goes from 0.2 to 1.0 and length from 1 to 2 times the base scale; at t =
// 0.5 they are 0.4 and 1.25.
_t	*=	_t;
s_max	=	0.200f+0.800f*_t;
s_may	=	1.000f+1.000f*_t;
}
scale.x	=	ptcl.scale_x * s_max;
scale.y	=	ptcl.scale_y * s_may;
}
float	r,_a;
{
var _t	=	t;
{
// Red falls linearly and alpha, below, with t squared, both from 0.502935 to 0.
r	=	0.502935f+(-0.502935f   )*_t;
}
vtx_col.r	=	mtl_real_color.r * r;
}
{
var _t	=	t;
{
_t	*=	_t;
_a	=	0.502935f+(-0.502935f   )*_t;
}
vtx_col.a	=	mtl_real_color.a * _a;
}
// Bit 16 of the random unique value mirrors the texture horizontally per particle.
if ((ptcl.unique & 1<<16) == 0 )	{
vtx_uv0.x	=	vec_one.x;
vtx_uv1.x	=	vec_origin.x;
}
else
{
vtx_uv0.x	=	vec_origin.x;
vtx_uv1.x	=	vec_one.x;
}
vtx_uv0.y	=	vec_origin.y;
vtx_uv1.y	=	vec_one.y;
if ( mtx_mode )	{
mtx_pos	=	new Vector3 ( ptcl.pos.x * mtx_wld_scl.x, ptcl.pos.y * mtx_wld_scl.y, ptcl.pos.z * mtx_wld_scl.z );
}	else	{
mtx_pos	=	ptcl.pos;
}
mtx_wld_rt.GetRotate ( out mtx_pos, ref mtx_pos );
mtx_pos.x	+=	mtx_wld_pos.x;
mtx_pos.y	+=	mtx_wld_pos.y;
mtx_pos.z	+=	mtx_wld_pos.z;
//-----------------------
//  位置情報からばく。Directionを得る
//-----------------------
if ( ptcl.prev_pos.x == float.MaxValue )	{
// On the first update after spawning only the offset from the emitter is recorded and no vertices
// are written, since no direction exists yet.
ptcl.prev_pos	=	mtx_pos - mtx_wld_pos;
if (--count == 0 )	break;
continue;
}
{
var prev_pos		=	ptcl.prev_pos;
mtx_dir.x	=	mtx_pos.x - mtx_wld_pos.x  -prev_pos.x;
mtx_dir.y	=	mtx_pos.y - mtx_wld_pos.y  -prev_pos.y;
mtx_dir.z	=	mtx_pos.z - mtx_wld_pos.z  -prev_pos.z;
}
var	dist_2	=	mtx_dir.x * mtx_dir.x + mtx_dir.y * mtx_dir.y + mtx_dir.z * mtx_dir.z;
// prev_pos only advances once the offset has moved more than 0.01, so small steps accumulate;
// otherwise the stored direction is reused, or the particle is skipped if it has none.
if ( dist_2 > 0.0001f ) {
dist_2	=	1.0f / Mathf.Sqrt ( dist_2 );
mtx_dir.x	*=	dist_2;
mtx_dir.y	*=	dist_2;
mtx_dir.z	*=	dist_2;
ptcl.move_dir	=	mtx_dir;
ptcl.prev_pos	=	mtx_pos - mtx_wld_pos;
} else if ( ptcl.move_dir.x != float.MaxValue ) {
mtx_dir	=	ptcl.move_dir;
} else {
if (--count == 0 )	break;
continue;
}
//（パーティクルの進行方向 cross カメラからの方向ベクトル  ）
//クロス＝ばく。
if ( mtx_dir.x == 0.0f && mtx_dir.y == 0.0f && mtx_dir.z == 0.0f ) {
// A zero direction falls back to the camera's right vector as the width axis.
mtx_up	=	rymFXObject._cam_right;
} else {
{
var	_f	=	rymFXObject._cam_pos.x	-	mtx_pos.x;
var	_g	=	rymFXObject._cam_pos.y	-	mtx_pos.y;
var	_h	=	rymFXObject._cam_pos.z	-	mtx_pos.z;
// Crossing the motion direction with the vector to the camera gives a width axis perpendicular to
// both, so the streak lies along its motion while facing the viewer.
var	_i	=	mtx_dir.y * _h - _g * mtx_dir.z;
var	_j	=	mtx_dir.z * _f - _h * mtx_dir.x;
var	_k	=	mtx_dir.x * _g - _f * mtx_dir.y;
mtx_up.x	=	_i;
mtx_up.y	=	_j;
mtx_up.z	=	_k;
mtx_up.Normalize ();
}
}
// Vertices are written relative to the emitter, so the world position is removed again.
mtx_pos.x	-=	mtx_wld_pos.x;
mtx_pos.y	-=	mtx_wld_pos.y;
mtx_pos.z	-=	mtx_wld_pos.z;
{
var	mtx_scale_x	=	scale.x * mtx_wld_scl.x;
var	mtx_scale_y	=	scale.y * mtx_wld_scl.y;
var	t_s	=	mtx_scale_y;
// The centre is moved one scaled length along the direction, and the width and length axes are
// sized before the vertices, UVs and colours are written.
mtx_pos.x	+=	mtx_dir.x * t_s;
mtx_pos.y	+=	mtx_dir.y * t_s;
mtx_pos.z	+=	mtx_dir.z * t_s;
mtx_up.x	*=	mtx_scale_x;
mtx_up.y	*=	mtx_scale_x;
mtx_up.z	*=	mtx_scale_x;
mtx_dir.x	*=	mtx_scale_y;
mtx_dir.y	*=	mtx_scale_y;
mtx_dir.z	*=	mtx_scale_y;
SetVtxPos ( vtx_index, ref mtx_pos, ref mtx_up, ref mtx_dir );
SetVtxUV ( uvs, vtx_index, ref vtx_uv0, ref vtx_uv1 );
SetVtxColor ( cols, vtx_index, ref vtx_col );
if (--count == 0 )	break;	
}
}       //	for j
}       //	for i
}       //	UpdateParticlePos
}
}
