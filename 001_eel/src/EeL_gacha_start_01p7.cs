/*
 * Emits a single particle from the plug's transform and animates it over a 150-frame life as a
 * textured quad with attached child objects. Update refreshes the child samples and runs Emit.
 * Emit may claim a free slot in the one 16-slot block, then ToSource ages every live particle,
 * writes its four vertices and color, and passes its state to child-object processing. Update then
 * assigns m_verts back to the mesh. A slot whose frame is float.MaxValue is free, and a negative
 * frame marks a particle emitted this tick. Draw calls the base drawing before DrawSamples.
 */
namespace eel {
	using rhyme;
	using UnityEngine;

	internal class EeL_gacha_start_01p7 : rymFXParticle2Base {

		private class Ptcl {
			public Vector3 pos;
			public Vector3 init_pos;
			/// <summary>
			/// Direction fixed at emission; from frame 30 on, the particle oscillates along it.
			/// </summary>
			public Vector3 fv0;
			/// <summary>
			/// float.MaxValue marks the slot as free. Emission stores a non-positive age here, and
			/// ToSource ages it up to 150 before setting it back to float.MaxValue.
			/// </summary>
			public float frame=float.MaxValue;
			public rymFXObjectBase[] child_objects=new rymFXObjectBase[1];
			public Ptcl() {}
		}
		/// <summary>
		/// Holds 16 slots. use_count lets ToSource stop once it has handled the live ones, and
		/// idx_top is the first vertex index of this block's quads.
		/// </summary>
		private class Block {
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];
			public Block(int idx) {
				idx_top=idx;
				for (int i=0;i<16;i++) {
					ptcls[i]=new Ptcl();
				}
			}
		}
		private Block[] m_blocks=new Block[1];

//--------------------------------------------------------------

		public EeL_gacha_start_01p7(object[] child_objects) : base(7) {
			P2ChildObject_Script_InitChildSamples(child_objects);
			P2ChildObject_Script_InitChildSamples(this);
		}
		public override void Init() {
			m_max_ptcl_num=15;
			// UV corners of the texture cell spanning 0.5 to 0.75 horizontally and 0.75 to 1
			// vertically, one per quad vertex.
			Vector2[] uvs={new Vector2(128/256f,192/256f),new Vector2(192/256f,192/256f),new Vector2(128/256f,256/256f),new Vector2(192/256f,256/256f)};
			// One quad per slot (16 in total), tinted by the plug's real color; the only block
			// starts at vertex 0.
			InitMesh(16*1,new Color(1,1,1,1)*m_plug.real_color,uvs);
			for (int i=0;i<1;i++) {
				m_blocks[i]=new Block(i*64);
			}
			InitSamples();
		}
		public override void Update(Camera camera,float elapsed_frame) {
			UpdateSamples();
			Emit(elapsed_frame,m_fx.GetCurFrame(),true);
			// ToSource writes positions into m_verts during Emit, so the array is assigned back to
			// the mesh afterwards.
			m_mesh.vertices=m_verts;
		}
		private void Emit(			float elapsed_frame,
			float cur_frame,
			bool enable_skip
		) {
			float local_frame=cur_frame-m_plug.start;

			bool enable=m_plug.IsEnable(cur_frame);

			if (enable && CanEmit()) {
				m_emit_frame-=elapsed_frame;
				if (m_emit_frame<=0f) {
					Vector3 emit_pos=m_plug.transform.position;
					Quaternion emit_rot=m_plug.transform.rotation;
					rymMatrix3x3 rot=new rymMatrix3x3(); rot.FromQuaternion(ref emit_rot);
					Vector3 scale=m_plug.transform.lossyScale;
					// A lossy scale of (1,1,1), within 1e-6 per axis, is flagged by setting
					// scale.x to float.MaxValue, which later skips scaling fv0.
					if (Mathf.Abs(1-scale.x)<0.000001f
					&&	Mathf.Abs(1-scale.y)<0.000001f
					&&	Mathf.Abs(1-scale.z)<0.000001f
					) {
						scale.x=float.MaxValue;
					}
					// Catches up on every 10-frame emission slot missed this tick; overtime is how
					// far past its slot each one is. Example: m_emit_frame 3 with elapsed 5 gives
					// -2 and overtime 2, then m_emit_frame becomes 8 and the loop ends.
					for (;m_emit_frame<=0f;m_emit_frame+=10) {
						float t=local_frame;
						float ft_rate=t/m_plug.frame_num;

						float overtime=-m_emit_frame;

						// Emits only while m_emit_count is below 1, and only if the slot is at
						// most 150 frames late, the particle's whole life.
						if (overtime<=150 && m_emit_count<1) {
							m_emit_count++;
							Ptcl ptcl=null;
							{
								// Scans slots from the saved cursor for one whose frame is
								// float.MaxValue, claiming it and raising use_count and
								// m_active_num. With a single block, find_y always wraps back to
								// 0.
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
							// Every slot is busy, so this emission is dropped.
							if (ptcl==null) {
								continue;
							}
							// A negative age tells ToSource the particle is new. It flips the age
							// to overtime instead of adding elapsed_frame, so a late emission
							// starts already aged.
							ptcl.frame=-overtime;
							ptcl.init_pos=emit_pos;
							// fv0 is taken from the emitter rotation with the components 4, 8, 0,
							// then scaled per axis unless the unit-scale flag is set.
							rot.GetRotate(
								out ptcl.fv0,
								4,
								8,
								0
							);

							if (scale.x!=float.MaxValue) {
								ptcl.fv0.x*=scale.x;
								ptcl.fv0.y*=scale.y;
								ptcl.fv0.z*=scale.z;
							}

							ptcl.pos.x=ptcl.pos.y=ptcl.pos.z=0;
						}
					}
				}
			}

			ToSource(elapsed_frame);
		}
		private void ToSource(
			float elapsed_frame
		) {
			Vector3 trans_trs_pos,trans_trs_scale;
			Quaternion trans_trs_rot;
			rymMatrix3x3 trans_trs_rot_mat;
			bool is_TRS=GetTRS(
				out trans_trs_pos,out trans_trs_rot,out trans_trs_scale,out trans_trs_rot_mat
				,out var trs_pos,out var trs_rot,out var trs_scale
			);
			// With zero elapsed time, particles are redrawn at their current age but neither age
			// nor retire.
			bool enable_proc=elapsed_frame>0;

			var chi_data=new P2ChildObject_Script_ChildProcInfo(
				elapsed_frame,
				m_child_samples
			);
			// Children share the 150-frame life. Their z scale comes only from the transform,
			// because sx and sy cover x and y.
			chi_data.life=150;
			chi_data.scale.z=1*trans_trs_scale.z;
			P2ChildObject_Script_Proc(m_child_objs,elapsed_frame);

			var base_color=m_plug.real_color;
			Color col0=new Color();
			m_update_color=true;
			col0.a=base_color.a;


			var fv0=new Vector3(1,0,0);
			var fv1=new Vector3(0,1,0);
			Quaternion rot=trans_trs_rot;
			Quaternion chi_rot=rot;
			var right=new Vector3(1,1,1);

			var uvs=m_uvs;
			var vtx_colors=m_colors;
			foreach (var block in m_blocks) {
				if (block==null) {break;}
				if (block.use_count<=0) {continue;}
				// Walks slots from the top down and stops after use_count live particles. Each
				// particle owns four vertices starting at idx_top + i*4.
				for (int loop=block.use_count,i=16-1;i>=0;i--) {
					var ptcl=block.ptcls[i];
					if (ptcl.frame==float.MaxValue) {continue;}
					int pi=block.idx_top+(i<<2);
					bool draw;
					float t,rate;
					if (enable_proc) {
						if (ptcl.frame>=0) {
							t=ptcl.frame+=elapsed_frame;
						} else {
							t=ptcl.frame=-ptcl.frame;
						}
						// Past 150 the age is clamped, and the particle is processed one last time
						// at rate 1 without drawing, then freed below. Example: frame 148 plus 5
						// gives 153, and t becomes 150.
						if (ptcl.frame>150) {
							t-=ptcl.frame-150;
							ptcl.frame=150;
							draw=false;
							rate=1;
						} else {
							draw=true;
							rate=t/150;
						}
					} else {
						t=ptcl.frame;
						rate=t/150;
						draw=true;
					}

					var fv0op=fv0;
					var fv1op=fv1;

					float sx,sy;
					{
						
						float size_rate=rate;
						const float arr_0=0.1f;
						const float arr_1=0.15f;

						// Size shrinks from 10 to 0.1 over the first tenth of life, grows to 0.8
						// by rate 0.15, then eases quadratically to 1.5. Example: rate 0.5 gives
						// ((0.5-0.15)/0.85)^2 ≈ 0.17, so sx ≈ 0.92.
						if (size_rate<arr_0) {
							size_rate/=arr_0/1;
							sx=10+size_rate*-9.9f;
							sy=10+size_rate*-9.9f;
						} else if (size_rate<arr_1) {
							size_rate=(size_rate-arr_0)/(arr_1-arr_0);
							sx=0.1f+0.7f*size_rate;
							sy=0.1f+0.7f*size_rate;
						} else {
							size_rate=(size_rate-arr_1)/(1-arr_1);
							size_rate*=size_rate;
							sx=0.8f+0.7f*size_rate;
							sy=0.8f+0.7f*size_rate;
						}
					}

					right.x=96*sx;
					right.y=96*sy;

					chi_data.scale.x=sx*trans_trs_scale.x;
					chi_data.scale.y=sy*trans_trs_scale.y;

					float color_r,color_g,color_b;
					{
						float col_rate=rate;
						const float arr_0=0.14f;

						// The tint fades from the first RGB triple to a grey of 0.252446 by rate
						// 0.14, then brightens linearly to 0.502935 at rate 1. Alpha stays the
						// plug's.
						if (col_rate<arr_0) {
							col_rate/=arr_0;
							color_r=1+col_rate*-0.747554f;
							color_g=0.753425f+col_rate*-0.500979f;
							color_b=0.502935f+col_rate*-0.250489f;
						} else {
							col_rate=(col_rate-arr_0)/(1-arr_0);
							color_r=0.252446f+0.250489f*col_rate;
							color_g=0.252446f+0.250489f*col_rate;
							color_b=0.252446f+0.250489f*col_rate;
						}
					}

					{
					col0.r=base_color.r*color_r;
					col0.g=base_color.g*color_g;
					col0.b=base_color.b*color_b;
					}

					{
						Vector3 pos;
						if (is_TRS) {
							pos.x=ptcl.pos.x*trans_trs_scale.x;
							pos.y=ptcl.pos.y*trans_trs_scale.y;
							pos.z=ptcl.pos.z*trans_trs_scale.z;
						} else {
							pos=ptcl.pos;
						}
						trans_trs_rot_mat.GetRotate(out pos,ref pos);
						Rot2Vec(ref fv0op,ref fv1op,ref trans_trs_rot_mat);
						pos.x+=trans_trs_pos.x;
						pos.y+=trans_trs_pos.y;
						pos.z+=trans_trs_pos.z;

						var temp=ptcl.frame;
						// From frame 30 the position swings along fv0 by sin((frame-30)·70°), a
						// period of about 5.14 frames; frame 31 adds about 0.94·fv0.
						if (30<=temp) {
							temp-=30;
							float eval=rymSinCos.Sin(temp*(70*Mathf.Deg2Rad));
							pos.x+=eval*ptcl.fv0.x;
							pos.y+=eval*ptcl.fv0.y;
							pos.z+=eval*ptcl.fv0.z;
						}

						// Children get the world position, while the vertices below are written
						// relative to the transform's translation.
						chi_data.pos=pos;
						{
							pos.x-=trans_trs_pos.x;
							pos.y-=trans_trs_pos.y;
							pos.z-=trans_trs_pos.z;

							// The quad axes are scaled to 96 times the size factor times the
							// transform scale.
							float cx=right.x*trans_trs_scale.x;
							float cy=right.y*trans_trs_scale.y;
							fv0op.x=fv0op.x*cx;
							fv0op.y=fv0op.y*cx;
							fv0op.z=fv0op.z*cx;

							fv1op.x=fv1op.x*cy;
							fv1op.y=fv1op.y*cy;
							fv1op.z=fv1op.z*cy;

							if (draw) {
								//描画更新
								SetVtxPos(pi,ref pos,ref fv0op,ref fv1op);
								SetVtxColor(vtx_colors,pi,ref col0);
							}
							chi_data.rot=chi_rot;
							chi_data.color=col0;
							// Children are processed every tick with the particle's rate,
							// including the final undrawn pass.
							P2ChildObject_Script_Proc(ref chi_data,ptcl.child_objects,rate);
						}
					}
					// Retirement clears the quad and releases the children before marking the slot
					// free, which keeps use_count and m_active_num in step.
					if (!draw) {
						//描画削除
						ClearVtx(pi);
						FreeChild(ptcl.child_objects);
						ptcl.frame=float.MaxValue;
						block.use_count--;
						m_active_num--;
					}
					if ((--loop)==0) {break;}
				}
			}
		}
		public override void Draw(Camera camera) {
			base.Draw(camera);
			DrawSamples();
		}
	}//class
}//namespace
