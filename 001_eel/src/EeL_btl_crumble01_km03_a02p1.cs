/*
 * Spawns and animates a pool of textured quads for one layer of an effect. Update calls Emit,
 * which pays down the m_emit_frame countdown and adds six particles for every two frames of
 * elapsed time. Each particle goes into a free slot of six 16-slot blocks, found through the
 * m_find_x/m_find_y cursor. Proc then ages the live particles, frees expired ones and writes their
 * vertices, UVs and optional colors, and Update pushes the arrays to the mesh. Init must run first
 * because it builds the blocks and the mesh buffers.
 */
using UnityEngine;
using rhyme;
using rhyme.rar;
namespace eel{
internal class EeL_btl_crumble01_km03_a02p1:rymFXParticle2Base{
/// <summary>
/// One particle slot. A frame of float.MaxValue marks it free, and a negative frame marks a
/// particle born earlier within the current update, which Proc turns into its age.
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
	public Vector3 fv0;
	public Vector3 fv1;
}

/// <summary>
/// Sixteen slots whose quads start at vertex idx_top, four vertices each. use_count lets Proc skip
/// empty blocks and stop scanning once every live slot is done.
/// </summary>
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
Block[] m_blocks = new Block[6];
public EeL_btl_crumble01_km03_a02p1():base(1){
}
public override void Init() {
	m_max_ptcl_num = 90;
	Vector2[] vuv = new Vector2[]{new Vector2(),new Vector2(),new Vector2(),new Vector2()};
	base.InitMesh(6*16,new Color(0.502935f,0.502935f,0.502935f,1.0f)*m_plug.real_color, vuv);
	for(int i = 0 ; i < 6 ; i++){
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
		// Time owed. For example, m_emit_frame 1 with elapsed_frame 5 gives -4, and the loop below
		// emits batches at -4, -2 and 0 before the countdown reaches 2.
		m_emit_frame -= elapsed_frame;
		if(m_emit_frame <= 0.0f){
			Vector3 component_pos = m_plug.transform.position;
			Quaternion component_rot = m_plug.transform.rotation;
			rymMatrix3x3 component_mat;
			component_mat = new rymMatrix3x3();
			component_mat.FromQuaternion(ref component_rot);
			Vector3 lossy_scale = m_plug.transform.lossyScale;
			// A scale within 1e-6 of one on every axis is flagged by setting x to float.MaxValue,
			// so the drift vectors below skip scaling.
			if(Mathf.Abs(1.0f-lossy_scale.x) < 0.000001f &&
			   Mathf.Abs(1.0f-lossy_scale.y) < 0.000001f &&
			   Mathf.Abs(1.0f-lossy_scale.z) < 0.000001f){
				lossy_scale.x = float.MaxValue;
			}
			while(m_emit_frame <= 0.0f){
				float time_offset = set_frame;
				float rate = time_offset/m_plug.frame_num;
				{
					for(int i = 0 ; i < 6 ; i++){
						float life = 45.0f + m_rand.GetFloatSymmetry(15.0f);
						// A particle whose catch-up age already exceeds its life is never created.
						// After a 70-frame step, a batch at -70 is dropped for any life below 70.
						if(((-m_emit_frame) <= life)){
							Ptcl ptcl = null;
							int bx = m_find_x;
							int by = m_find_y;
							// Scans at most all 96 slots from the cursor, wrapping from the last
							// block to the first, and claims the first free one. If every slot is
							// busy, ptcl stays null and this particle is skipped.
							for(int cx = 6*16 ; cx > 0 ; ){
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
								if(++by >= 6)
									by = 0;
							}
							m_find_x = bx;
							m_find_y = by;
							if(ptcl == null)
								continue;
							ptcl.life = life;
							ptcl.frame = m_emit_frame;
							ptcl.init_pos = component_pos;
							// Both drift vectors are rotated by the emitter's rotation at birth,
							// so later turns of the emitter do not bend existing paths.
							component_mat.GetRotate(out ptcl.fv0,
							   0.0f,  0.04f, -0.04f);
							if(lossy_scale.x != float.MaxValue){
								ptcl.fv0.x *= lossy_scale.x;
								ptcl.fv0.y *= lossy_scale.y;
								ptcl.fv0.z *= lossy_scale.z;
							}
							component_mat.GetRotate(out ptcl.fv1,
							   0.0f, -0.002f,  0.0f);
							if(lossy_scale.x != float.MaxValue){
								ptcl.fv1.x *= lossy_scale.x;
								ptcl.fv1.y *= lossy_scale.y;
								ptcl.fv1.z *= lossy_scale.z;
							}
							ptcl.pos.x = m_rand.GetFloatSymmetry(2.5f);
							ptcl.pos.y = m_rand.GetFloatSymmetry(0.8f);
							ptcl.pos.z = 0.0f;
							float rot_deg = m_rand.GetFloatSymmetry(2.0f*Mathf.PI);
							rymUtil.QuaternionZXY(out ptcl.rot,
													   rot_deg,  0.0f,  0.0f);
							// Motion points outward from the centre of the spawn area, jittered
							// about each axis. Proc moves the particle 0.04 units per frame along
							// this unit direction.
							ptcl.speed = ptcl.pos;
							ptcl.speed.Normalize();
							rymUtil.RotateZXY(ref ptcl.speed,
											   m_rand.GetFloatSymmetry(30.0f*Mathf.Deg2Rad),
											   m_rand.GetFloatSymmetry(30.0f*Mathf.Deg2Rad),
											   m_rand.GetFloatSymmetry(30.0f*Mathf.Deg2Rad));
							float rnd_scale_x = 0.2f + m_rand.GetFloatSymmetry(0.125f);
							float rnd_scale_y = 0.2f + m_rand.GetFloatSymmetry(0.125f);
							ptcl.scale_x = rnd_scale_x;
							ptcl.scale_y = rnd_scale_y;
							ptcl.unique = m_rand.GetUIntMax();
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
        bool update_color = (m_plug.update_color || m_update_color);
	Quaternion rot;
	Vector3 scale = new Vector3(1.0f, 1.0f, 1.0f);
	m_color = new Color(m_plug.real_color.r * 0.502935f,
					  m_plug.real_color.g * 0.502935f,
					  m_plug.real_color.b * 0.502935f,
					  m_plug.real_color.a);
	Vector2[] uvs = m_uvs;
	foreach(Block block in m_blocks){
		if(block == null)
			break;
		if(block.use_count > 0){
			int elem = block.use_count;
			// elem counts down the live particles, so the scan stops once all use_count of them
			// are handled.
			for(int i = 15 ; i >= 0 ; i--){
				Ptcl ptcl = block.ptcls[i];
				if(ptcl.frame != float.MaxValue){
					int vtx_idx = block.idx_top+(i<<2);
					float rate, frm;
					if(is_positive_elapsed_frame){
						// A negative frame is a birth offset from Emit. Its negation becomes the
						// age, instead of adding a full elapsed_frame.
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
						// rate runs from 0 at birth to 1 at death. Movement is 0.04 units per
						// elapsed frame.
						frm *= 0.04f;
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
						cr *= cr;
						// Size shrinks quadratically from 1 to 0.2 over the life. At rate 0.5, cr
						// is 0.25 and xs is 1 - 0.8·0.25 = 0.8.
						xs = 1.0f + (0.2f - 1.0f)*cr;
						ys = 1.0f + (0.2f - 1.0f)*cr;
						scale.x = ptcl.scale_x*xs;
						scale.y = ptcl.scale_y*ys;
					}
					{
						// Bits 16 and 17 of unique swap the fwd and bwd UV corners, mirroring u or
						// v. Each particle keeps one of four orientations for its whole life.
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
					{
						float fr = ptcl.frame;
						position.x += fr * ptcl.fv0.x;
						position.y += fr * ptcl.fv0.y;
						position.z += fr * ptcl.fv0.z;
					}
					{
						float fr = ptcl.frame;
						// 0.5·fr·(fr+1) sums fv1 over frames 1..fr. At fr 10 this is 55, so with
						// unit scale the particle sinks 55 × 0.002 = 0.11 units along the
						// emitter's rotated y.
						float fv1fr = 0.5f*fr*(fr+1.0f);
						position.x += fv1fr * ptcl.fv1.x;
						position.y += fv1fr * ptcl.fv1.y;
						position.z += fv1fr * ptcl.fv1.z;
					}
					Rot2VecBB(out axis_x, out axis_y, ref rot);
					// Subtracting component_pos again leaves the vertex relative to the emitter;
					// the billboard axes are then stretched by particle and component scale.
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
						SetVtxColor(m_colors, vtx_idx, ref m_color);
					}
					if(--elem == 0)
						break;
				}
			}
		}
	}
}
}
}
