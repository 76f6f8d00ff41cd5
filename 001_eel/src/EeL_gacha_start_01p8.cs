/*
 * Emits short-lived child particles that share one quad size and write into a sample mesh reached
 * through m_p2child_work. Update runs Emit, which claims slots every 10 frames while the current
 * frame is within the child plug's end, and stores the elapsed time. CA later consumes that time,
 * ages particles over a 10-frame life with fading alpha, and appends their quads at the sample's
 * shared vertex cursor. CSI sizes the mesh for num quads, and CI creates a new instance through
 * the child-object setup.
 */
namespace eel {
	using rhyme;
	using UnityEngine;

	internal class EeL_gacha_start_01p8 : rymFXParticle2Base {
		private class Ptcl {
			public Vector3 pos;
			public Vector3 init_pos;
			public float frame=float.MaxValue;
			public Ptcl() {}
		}
		private class Block {
			public int use_count;
			public Ptcl[] ptcls=new Ptcl[16];
			public Block() {
				for (int i=0;i<16;i++) {
					ptcls[i]=new Ptcl();
				}
			}
		}
		private Block[] m_blocks;
		/// <summary>
		/// Emit sets this and CA reads it, then zeroes it, so a CA without a preceding Emit does
		/// not age particles again.
		/// </summary>
		private float m_elapsed_frame;

//--------------------------------------------------------------

		public EeL_gacha_start_01p8() : base(8) {}
		public override void CSI(int num) {
			m_max_ptcl_num=1;
			Vector2[] uvs={
				new Vector2(192/256f,64/256f),new Vector2(224/256f,64/256f),
				new Vector2(192/256f,96/256f),new Vector2(224/256f,96/256f)
			};
			InitMesh(num*1,new Color(0,0.502935f,1,1)*((rymFXObject)m_p2child_work.root).m_plug.real_color,uvs);
		}
		public override void Init() {
			m_blocks=new Block[1];
			for (int i=0;i<1;i++) {
				m_blocks[i]=new Block();
			}
		}
		public override void Update(Camera camera,float elapsed_frame) {
			Emit(elapsed_frame,m_fx_cur_frame,true);
		}
		private void Emit(float elapsed_frame,float cur_frame,bool enable_skip) {
			float local_frame=cur_frame;

			// Emission stays on until the current frame passes the child plug's end.
			bool enable=cur_frame<=m_p2child_plug.end;

			if (enable && CanEmit()) {
				m_emit_frame-=elapsed_frame;
				if (m_emit_frame<=0f) {
					Vector3 emit_pos=m_p2child_plug.pos;
					for (;m_emit_frame<=0f;m_emit_frame+=10) {
						float t=local_frame;
						float ft_rate=t/m_p2child_plug.end;

						float overtime=-m_emit_frame;

						// There is no emission-count cap here. Each 10-frame slot that is at most
						// 10 frames late claims a free slot.
						if (overtime<=10) {
							Ptcl ptcl=null;
							{
								int find_x=m_find_x,find_y=m_find_y,loop=16;
								while (loop>0) {
									do {
										var block=m_blocks[find_y];
										while (find_x<16) {
											{
												var t_ptcl=block.ptcls[find_x];
												if (t_ptcl.frame==float.MaxValue) {
													ptcl=t_ptcl;
													block.use_count++;

													m_active_num++;

													m_find_x=find_x+1;
													m_find_y=find_y;
													loop=0;
													break;
												}
											}
											find_x++;
											loop--;
										}
									} while (false); find_x=0;
									if ((++find_y)>=1) {
										find_y=0;
									}
								}
								m_find_x=find_x;
								m_find_y=find_y;
							}
							if (ptcl==null) {
								continue;
							}
							// A negative age marks a new particle; CA flips it to the overtime
							// instead of adding elapsed time.
							ptcl.frame=-overtime;
							ptcl.init_pos=emit_pos;
							ptcl.pos.x=ptcl.pos.y=ptcl.pos.z=0;
						}
					}
				}
			}

			m_elapsed_frame=elapsed_frame;
		}
		public override void CA() {
			float elapsed_frame=m_elapsed_frame;
			m_elapsed_frame=0;

			Vector3 trs_pos,trs_origin,trs_scale;
			Quaternion trs_rot;
			rymMatrix3x3 trs_rot_mat;
			// The out values pos, fv0 and fv1 are overwritten before use.
			bool is_TRS=GetTRS_C_ExendScale(
				out trs_pos,out trs_origin,out trs_rot,out trs_scale,out trs_rot_mat
				,out var pos,out var fv0,out var fv1
			);
			bool enable_proc=elapsed_frame>0;

			var base_color=m_p2child_plug.color;
			Color col0=new Color();
			m_update_color=true;
			// A fixed tint derived from the plug color; only alpha changes per particle below.
			col0.r=0;
			col0.g=base_color.g*0.502935f;
			col0.b=base_color.b;

			// Every particle uses the same 89-unit axes, scaled and rotated by the transform once
			// per call.
			var right=new Vector3(89,0,0);
			var up=new Vector3(0,89,0);
			right*=trs_scale.x;
			up*=trs_scale.y;
			trs_rot_mat.GetRotate(out right,ref right);
			trs_rot_mat.GetRotate(out up,ref up);
			fv0=right;
			fv1=up;

			var sample=m_p2child_work.sample;
			// pi is a cursor into the shared sample mesh. Each drawn particle writes four vertices
			// and advances it, and the final value is stored back so later writes continue after
			// these quads.
			int pi=sample.m_child_pi;
			var uvs=sample.m_uvs;
			var vtx_colors=sample.m_colors;

			foreach (var block in m_blocks) {
				if (block==null) {break;}
				if (block.use_count<=0) {continue;}
				for (int loop=block.use_count,i=16-1;i>=0;i--) {
					var ptcl=block.ptcls[i];
					if (ptcl.frame==float.MaxValue) {continue;}
					float rate;
					if (enable_proc) {
						if (ptcl.frame>=0) {
							ptcl.frame+=elapsed_frame;
						} else {
							ptcl.frame=-ptcl.frame;
						}
						// Past 10 frames the slot is freed without writing vertices, so pi does
						// not advance for it.
						if (ptcl.frame>10) {
							ptcl.frame=float.MaxValue;
							block.use_count--;
							m_active_num--;
							if ((--loop)==0) {break;}
							continue;
						}
						rate=ptcl.frame/10;
					} else {
						rate=ptcl.frame/10;
					}

					// Alpha fades linearly over the life: frame 4 gives rate 0.4 and 0.6 of the
					// plug's alpha.
					col0.a=base_color.a*(1-rate);

					if (is_TRS) {
						pos.x=ptcl.pos.x*trs_scale.x;
						pos.y=ptcl.pos.y*trs_scale.y;
						pos.z=ptcl.pos.z*trs_scale.z;
					} else {
						pos=ptcl.pos;
					}
					trs_rot_mat.GetRotate(out pos,ref pos);
					pos.x+=trs_pos.x;
					pos.y+=trs_pos.y;
					pos.z+=trs_pos.z;

					// Positions are written relative to trs_origin.
					pos.x-=trs_origin.x;
					pos.y-=trs_origin.y;
					pos.z-=trs_origin.z;

					SetVtxPos_C(pi,ref pos,ref fv0,ref fv1,ref uvs,ref vtx_colors);
					SetVtxColor(vtx_colors,pi,ref col0);
					pi+=4;
					if ((--loop)==0) {break;}
				}
			}
			sample.m_child_pi=pi;
		}
		public override rymFXObject CI(float ptcl_life) {
			return P2ChildObject_Script_Instantiate_Init(new EeL_gacha_start_01p8(),ptcl_life);
		}
	}//class
}//namespace
