/*
 * Draws a camera-facing quad at the emitter that eases from 1.25 to 2.5 units and fades in, holds
 * and fades out over 45 frames, spawning on a 75-frame timer. Update runs UpdateParticleGeometry
 * for timed spawns and UpdateParticlePos to age particles and write vertices and colours. Only
 * vertices are pushed to the mesh, because the UVs are fixed in Init. Free slots hold frame ==
 * float.MaxValue, and Block.use_count counts the live ones.
 */
using UnityEngine;
using System;
using rhyme;
namespace eel {
class	EeL_raid_slayeraura_00p3 : rymFXParticle2Base	{
private class Ptcl {
public Vector3 pos;
public Vector3 init_pos;
public	float	frame	=	float.MaxValue;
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
public	EeL_raid_slayeraura_00p3  ()
	: base ( 3 ) {
}
/// <summary>
/// The four UV corners set here are never rewritten, since UpdateParticlePos does not call
/// SetVtxUV.
/// </summary>
public	override void Init ()	{
//  発生最大数
m_max_ptcl_num	=	1;
//   色だけ決まってるんだよね
InitMesh ( 16, new Color (1, 1, 1, 1 ) * m_plug.real_color, 
new Vector2[] 
{
new Vector2 ( 0, 0 )
,new Vector2 ( 1, 0 )
,new Vector2 ( 0, 1 )
,new Vector2 ( 1, 1 )
});
for ( int i = 0; i < 1; ++i ) {
m_blocks[i]	=	new Block ( 64 * i );
}
}
public override void	Update	(	Camera camera, float elapsed_frame )	{
UpdateParticleGeometry ( elapsed_frame, m_fx.GetCurFrame(), true );
m_mesh.vertices	=	m_verts;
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
// With a 75-frame interval and a 45-frame life, one particle normally dies before the next spawns;
// a spawn more than 45 frames late is dropped.
if ( emit_frame <= 45 )	{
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
}
}	//	if
}	//	if
m_emit_frame	+=	75;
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
var	mtl_real_color	=	m_plug.real_color;
var	vtx_col	=	new Color();
m_update_color	=	true;
vtx_col.r	=	mtl_real_color.r;
Vector3    cam_right, cam_up;
{
// Multiplying by the identity quaternion leaves the camera rotation unchanged, so the quad faces
// the camera directly.
var	cam_rot	=	rymFXObject._cam_rot * new Quaternion ( 0, 0, 0, 1 );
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
if ( ptcl.frame > 45 ) {
ClearVtx ( vtx_index );
ptcl.frame	=	Single.MaxValue;
--block.use_count;
--m_active_num;
if (--count == 0 )	break;
continue;
}
frame	=	ptcl.frame;
// 0.022222 is about 1/45, mapping the life onto t from 0 to 1.
t	=	frame * 0.022222f;
}
else
{
frame	=	ptcl.frame;
t	=	frame * 0.022222f;
}
mtx_right	=	cam_right;
mtx_up	=	cam_up;
float	s,u;
{
var _t	=	t;
{
// 2t - t squared eases out from 0 to 1, so size rises fast then settles: at t = 0.5 the eased
// value is 0.75 and the scale 2.5 * 0.875 = 2.1875.
_t	=	-_t * (	_t - 2	);
s	=	0.500f+0.500f*_t;
u	=	0.500f+0.500f*_t;
}
scale.x	=	2.50f*s;
scale.y	=	2.50f*u;
}
float	g,b,a;
{
var _t	=	t;
{
// Red keeps the material value while green and blue fall linearly to about 0.25 and 0.50 of it.
g	=	1.000f+(-0.747554f )*_t;
b	=	1.000f+(-0.497065f )*_t;
}
vtx_col.g	=	mtl_real_color.g * g;
vtx_col.b	=	mtl_real_color.b * b;
}
{
var _t	=	t;
{
// Alpha ramps from 0 to 1 over the first fifth of the life, holds until t = 0.6, then falls to 0;
// at t = 0.8 it is 1 - 0.5 = 0.5.
if (	_t	<	0.2f	)	{
_t	*=	5	;
a	=	_t;
}
else if (	_t	<	0.6f	)	{
_t	=	(_t-0.2f)*2.5f	;
a	=	1	;
}
else	{
_t	=	(_t-0.6f)*2.5f	;
a	=	1-_t;
}
}
vtx_col.a	=	mtl_real_color.a * a;
}
if ( mtx_mode )	{
mtx_pos	=	new Vector3 ( ptcl.pos.x * mtx_wld_scl.x, ptcl.pos.y * mtx_wld_scl.y, ptcl.pos.z * mtx_wld_scl.z );
}	else	{
mtx_pos	=	ptcl.pos;
}
mtx_wld_rt.GetRotate ( out mtx_pos, ref mtx_pos );
mtx_pos.x	+=	mtx_wld_pos.x;
mtx_pos.y	+=	mtx_wld_pos.y;
mtx_pos.z	+=	mtx_wld_pos.z;
// Adding then removing the world position leaves the rotated offset relative to the emitter.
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
SetVtxColor ( cols, vtx_index, ref vtx_col );
if (--count == 0 )	break;	
}
}       //	for j
}       //	for i
}       //	UpdateParticlePos
}
}
