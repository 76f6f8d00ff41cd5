/*
 * Spawns and animates one particle every two frames into a single 16-slot block. Update calls
 * Emit, which pays down the m_emit_frame countdown and places each new particle in a free slot. It
 * then calls Proc, which ages particles, frees expired ones and writes vertices, UVs and colors,
 * before Update hands the arrays to the mesh. Particles start inside an elliptical volume and
 * coast outward with speed easing to zero. Their size dips and then regrows, and they fade in and
 * then out.
 */
using UnityEngine;
using rhyme;
using rhyme.rar;
namespace eel{
internal class EeL_btl_crumble01_km03_a03p0:rhyme.rymFXParticle2Base{
/// <summary>
/// A frame of float.MaxValue marks a free slot, and a negative frame marks a birth within the
/// current update.
/// </summary>
class Ptcl{
	public Vector3 pos;
	public Vector3 init_pos;
	public float frame = float.MaxValue;
	public float life;
	public Vector3 speed;
	public Quaternion rot;
	public float scale_x;
	public float scale_y;
	public uint unique;
}

class Block{
	public int use_count;
	public int idx_top;
	public Ptcl[] ptcls = new Ptcl[16];
	public Block(int idx){
		idx_top = idx;
		for(int i = 0 ; i < 16 ; i++)
			ptcls[i] = new Ptcl();
	}
}
Block[] m_blocks = new Block[1];
public EeL_btl_crumble01_km03_a03p0():base(0){
}
public override void Init() {
	m_max_ptcl_num = 15;
	Vector2[] vuv = new Vector2[]{new Vector2(),new Vector2(),new Vector2(),new Vector2()};
	base.InitMesh(16,new Color(0.502935f,0.502935f,0.491194f,1.0f)*m_plug.real_color, vuv);
	for(int i = 0 ; i < 1 ; i++){
		m_blocks[i] = new Block(i*64);
	}
}
public override void Update(Camera camera, float elapsed_frame) {
	Emit(elapsed_frame,
		 m_fx.GetCurFrame(), /* Enable skip */ true);
	m_mesh.vertices = m_verts;
	m_mesh.uv = m_uvs;
}
void Emit(float elapsed_frame,
		  float cur_frame,
		  bool enable_skip) {
    float set_frame = cur_frame - m_plug.start;
	bool is_enable = m_plug.IsEnable(cur_frame);
	if(is_enable && CanEmit()){
		m_emit_frame -= elapsed_frame;
		if(m_emit_frame <= 0.0f){
			Vector3 component_pos = m_plug.transform.position;
			while(m_emit_frame <= 0.0f){
				float time_offset = set_frame;
				float rate = time_offset/m_plug.frame_num;
				{
					{
						float life = -m_emit_frame;
						float ptcl_life = 45.0f + m_rand.GetFloatSymmetry(15.0f);
						// life here is the catch-up age. A particle already older than its drawn
						// lifetime is not created.
						if((life <= ptcl_life)){
							Ptcl ptcl = null;
							int bx = m_find_x;
							int by = m_find_y;
							// Searches the sole block's 16 slots from the cursor, and by always
							// wraps back to 0. When every slot is busy, ptcl stays null and
							// nothing is emitted.
							for(int cx = 16 ; cx > 0 ; ){
								Block currBlock = m_blocks[by];
								for(; bx < 16 ; bx++, cx--){
									if(currBlock.ptcls[bx].frame == float.MaxValue){
										ptcl = currBlock.ptcls[bx];
										++currBlock.use_count;
										++m_active_num;
										m_find_x = bx+1;
										m_find_y = by;
										cx = 0;
										break;
									}
								}
								bx = 0;
								if(++by >= 1)
									by = 0;
							}
							m_find_x = bx;
							m_find_y = by;
							if(ptcl != null){
								ptcl.life = ptcl_life;
								ptcl.frame = m_emit_frame;
								ptcl.init_pos = component_pos;
								{
									float p, q;
									// Taking the square root of the random radius spreads points
									// by area rather than bunching them near the centre. x and y
									// use radii 0.1 and 0.25.
									rymSinCos.Get(m_rand.GetFloat(Mathf.PI),out p, out q);
									float r = rymUtil.FastSqrt(m_rand.GetFloat());
									ptcl.pos.x = (0.1f*r)*p;
									ptcl.pos.y = (0.25f*r)*q;
									r *= 0.5f*Mathf.PI;
									float s, t;
									rymSinCos.Get(r, out s, out t);
									// The sign of z follows a random value v, and its magnitude is
									// 1 - v². For v = -0.5 this gives -0.75, so z = -0.1875·√t,
									// where t depends on the radial distance r.
									r = m_rand.GetFloatSymmetry();
									if(r >= 0.0f)
										r = 1.0f-r*r;
									else
										r = -1.0f+r*r;
									ptcl.pos.z = (0.25f*r)*rymUtil.FastSqrt(t);
								}
								float rot_deg = 0.5f*Mathf.PI + m_rand.GetFloatSymmetry(2.0f*Mathf.PI*0.75f);
								rymUtil.QuaternionZXY(out ptcl.rot,
														   rot_deg,  0.0f,  0.0f);
								ptcl.speed = ptcl.pos;
								ptcl.speed.Normalize();
								rymUtil.RotateZXY(ref ptcl.speed,
												   m_rand.GetFloatSymmetry(30.0f*Mathf.Deg2Rad),
												   m_rand.GetFloatSymmetry(30.0f*Mathf.Deg2Rad),
												   m_rand.GetFloatSymmetry(30.0f*Mathf.Deg2Rad));
								// One random value feeds both axes, so the quad keeps its aspect
								// ratio.
								float rnd_scale = m_rand.GetFloatSymmetry(0.25f);
								float rnd_scale_x = 1.0f + rnd_scale;
								float rnd_scale_y = 1.0f + rnd_scale;
								ptcl.scale_x = rnd_scale_x;
								ptcl.scale_y = rnd_scale_y;
								ptcl.unique = m_rand.GetUIntMax();
							}
						}
					}
				}
				m_emit_frame += 2.0f;
			}
		}
	}
	Proc(elapsed_frame);
}
void Proc(float elapsed_frame){
	Vector3 component_pos;
	Quaternion component_rot;
	Vector3 component_scl;
	rymMatrix3x3 component_matrix;
	Vector3 position;
	Vector3 axis_x;
	Vector3 axis_y;
	bool is_enable = GetTRS(out component_pos,
							out component_rot,
							out component_scl,
							out component_matrix,
							out position,
							out axis_x,
							out axis_y);
	bool is_positive_elapsed_frame = (elapsed_frame>0.0f);
	Vector2 proj_uv_zero = new Vector2(0.0f, 0.0f);
	Vector2 proj_uv_one  = new Vector2(1.0f, 1.0f);
	Vector2 rot_uv_fwd  = new Vector2(0,0);
	Vector2 rot_uv_bwd  = new Vector2(0,0);
	Color m_color;
	Color vtx_color;
	Quaternion rot;
	Vector3 scale = new Vector3(1.0f, 1.0f, 1.0f);
	m_color = m_plug.real_color;
	vtx_color = new Color();
	// Setting m_update_color makes update_color true, so every live particle writes its full
	// color, including its fading alpha.
	m_update_color = true;
	// The tint is applied per channel, with blue scaled slightly less. Alpha is set per particle
	// below.
	vtx_color.r = m_color.r * 0.502935f;
	vtx_color.g = m_color.g * 0.502935f;
	vtx_color.b = m_color.b * 0.491194f;
        bool update_color = (m_plug.update_color || m_update_color);
	Vector2[] uvs = m_uvs;
	foreach(Block block in m_blocks){
		if(block == null)
			break;
		if(block.use_count > 0){
			int elem = block.use_count;
			for(int i = 15 ; i >= 0 ; i--){
				Ptcl ptcl = block.ptcls[i];
				if(ptcl.frame != float.MaxValue){
					int vtx_idx = block.idx_top+(i<<2);
					float rate, frm;
					if(is_positive_elapsed_frame){
						// A negative frame is the birth offset from Emit and becomes the age
						// directly.
						if(ptcl.frame >= 0.0f){
							frm = elapsed_frame;
							ptcl.frame += frm;
						}else{
							frm = -ptcl.frame;
							ptcl.frame = frm;
						}
						if(ptcl.frame > ptcl.life){
							ClearVtx(vtx_idx);
							ptcl.frame = float.MaxValue;
							--block.use_count;
							--m_active_num;
							if(--elem == 0)
								break;
							continue;
						}
						rate = ptcl.frame/ptcl.life;
						// The factor simplifies to 0.04·(1-rate)², so speed eases out to zero. At
						// rate 0.5, a particle moves 0.01 units per frame.
						frm = (0.04f+-0.04f*(-rate*(rate-2.0f)))*frm;
						ptcl.pos.x += ptcl.speed.x * frm;
						ptcl.pos.y += ptcl.speed.y * frm;
						ptcl.pos.z += ptcl.speed.z * frm;
					}else{
						frm = ptcl.frame;
						rate = frm/ptcl.life;
					}
					rot = ptcl.rot;
					{
						float xs, ys;
						float cr = rate;
						// Size drops from 1 to 0.5 over the first tenth of life, then returns to
						// 1. The factor 1.111111 ≈ 1/0.9 maps the rest of life to 0..1, so rate
						// 0.55 gives cr 0.5 and xs 0.75.
						if(cr < 0.1f){
							cr *= 10.0f;
							xs = 1.0f + (0.5f - 1.0f)*cr;
							ys = 1.0f + (0.5f - 1.0f)*cr;
						}else{
							cr = (cr-0.1f)*1.111111f;
							xs = 0.5f + (1.0f - 0.5f)*cr;
							ys = 0.5f + (1.0f - 0.5f)*cr;
						}
						scale.x = ptcl.scale_x*xs;
						scale.y = ptcl.scale_y*ys;
					}
					{
						float xa;
						float ca = rate;
						// Alpha fades in over the first fifth of life and out over the rest. The
						// factor 1.25 = 1/0.8, so rate 0.6 gives ca 0.5 and xa 0.5.
						if(ca < 0.2f){
							ca *= 5.0f;
							xa = ca;
						}else{
							ca = (ca-0.2f)*1.25f;
							xa = 1.0f + (0-1.0f)*ca;
						}
						vtx_color.a = m_color.a * xa;
					}
					{
						// Bits 16 and 17 of unique decide whether u and v are mirrored, and the
						// choice is fixed for the particle's life.
						if((ptcl.unique & (1 << 16)) == 0){
							rot_uv_fwd.x = proj_uv_one.x;
							rot_uv_bwd.x = proj_uv_zero.x;
						}else{
							rot_uv_fwd.x = proj_uv_zero.x;
							rot_uv_bwd.x = proj_uv_one.x;
						}
						if((ptcl.unique & (1 << 17)) == 0){
							rot_uv_fwd.y = proj_uv_one.y;
							rot_uv_bwd.y = proj_uv_zero.y;
						}else{
							rot_uv_fwd.y = proj_uv_zero.y;
							rot_uv_bwd.y = proj_uv_one.y;
						}
					}
					// With no drift, the vertex is just the local offset scaled and rotated by the
					// component transform. Adding and then subtracting component_pos leaves it
					// relative to the emitter.
					if(is_enable){
						position.x = ptcl.pos.x*component_scl.x;
						position.y = ptcl.pos.y*component_scl.y;
						position.z = ptcl.pos.z*component_scl.z;
					}else
						position = ptcl.pos;
					component_matrix.GetRotate(out position,
											   ref position);
					position.x += component_pos.x;
					position.y += component_pos.y;
					position.z += component_pos.z;
					Rot2VecBB(out axis_x, out axis_y, ref rot);
					position.x -= component_pos.x;
					position.y -= component_pos.y;
					position.z -= component_pos.z;
					float rate_scale_x = scale.x*component_scl.x;
					float rate_scale_y = scale.y*component_scl.y;
					axis_x.x *= rate_scale_x;
					axis_x.y *= rate_scale_x;
					axis_x.z *= rate_scale_x;
					axis_y.x *= rate_scale_y;
					axis_y.y *= rate_scale_y;
					axis_y.z *= rate_scale_y;
					SetVtxPos(vtx_idx, 
							  ref position,
							  ref axis_x,
							  ref axis_y);
					SetVtxUV(uvs, vtx_idx, ref rot_uv_fwd, ref rot_uv_bwd);
					if(update_color){
						SetVtxColor(m_colors, vtx_idx, ref vtx_color);
					}else
						SetVtxAlpha(m_colors, vtx_idx, ref vtx_color);
					if(--elem == 0)
						break;
				}
			}
		}
	}
}
}
}
