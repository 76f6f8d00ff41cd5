/*
 * Animates one particle emitted at the plug's transform as a single quad. The quad shrinks from 10
 * to 1 times its base size while fading in over a 16-frame life. Update calls Emit, which claims a
 * free slot in the lone 16-slot block while m_emit_count is below 1. ToSource then ages each live
 * particle, writes its vertices and color, and retires it past frame 16. Update finally assigns
 * m_verts to the mesh. A frame of float.MaxValue marks a free slot, and a negative one marks a new
 * particle.
 */
namespace eel {
	using rhyme;
	using UnityEngine;

	internal class EeL_gacha_start_01p9 : rymFXParticle2Base {

		private class Ptcl {
			public Vector3 pos;
			public Vector3 init_pos;
			/// <summary>
			/// float.MaxValue marks the slot as free.
			/// </summary>
			public float frame=float.MaxValue;
			public Ptcl() {}
		}
		private class Block {
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls=new Ptcl[16];
			/// <summary>
			/// idx_top is the first vertex index of the block's quads; the only block uses 0.
			/// </summary>
			public Block(int idx) {
				idx_top=idx;
				for (int i=0;i<16;i++) {
					ptcls[i]=new Ptcl();
				}
			}
		}
		private Block[] m_blocks=new Block[1];

//--------------------------------------------------------------

		public EeL_gacha_start_01p9() : base(9) {}
		public override void Init() {
			m_max_ptcl_num=1;
			Vector2[] uvs={
				new Vector2(192/256f,64/256f),new Vector2(224/256f,64/256f),
				new Vector2(192/256f,96/256f),new Vector2(224/256f,96/256f)
			};
			// 16 quads, one per slot, using the texture cell from 0.75 to 0.875 horizontally and
			// 0.25 to 0.375 vertically.
			InitMesh(16,new Color(1,0.502935f,0,1)*m_plug.real_color,uvs);
			for (int i=0;i<1;i++) {
				m_blocks[i]=new Block(i*64);
			}
		}
		public override void Update(Camera camera,float elapsed_frame) {
			Emit(elapsed_frame,m_fx.GetCurFrame(),true);
			// ToSource writes m_verts during Emit, so the array is assigned back to the mesh
			// afterwards.
			m_mesh.vertices=m_verts;
		}
		private void Emit(
			float elapsed_frame,
			float cur_frame,
			bool enable_skip
		) {
			float local_frame=cur_frame-m_plug.start;

			bool enable=m_plug.IsEnable(cur_frame);

			if (enable && CanEmit()) {
				m_emit_frame-=elapsed_frame;
				if (m_emit_frame<=0f) {
					Vector3 emit_pos=m_plug.transform.position;
					// Walks each missed 10-frame emission slot. A particle is emitted only if it
					// is at most 16 frames late, its whole life, and only while m_emit_count is
					// below 1.
					for (;m_emit_frame<=0f;m_emit_frame+=10) {
						float t=local_frame;
						float ft_rate=t/m_plug.frame_num;

						float overtime=-m_emit_frame;

						if (overtime<=16 && m_emit_count<1) {
							m_emit_count++;
							Ptcl ptcl=null;
							{
								// Scans from the saved cursor for a slot with frame
								// float.MaxValue, claiming it and raising use_count and
								// m_active_num. If no slot is free, the emission is skipped.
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
							// A negative age makes ToSource start the particle at its overtime
							// instead of adding elapsed time.
							ptcl.frame=-overtime;
							ptcl.init_pos=emit_pos;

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
			// With zero elapsed time, particles are redrawn at their current age but never retire.
			bool enable_proc=elapsed_frame>0;

			var base_color=m_plug.real_color;
			Color col0=new Color();
			m_update_color=true;
			// Red is kept, green is scaled and blue is dropped from the plug color; only alpha
			// varies per particle.
			col0.r=base_color.r;
			col0.g=base_color.g*0.502935f;
			col0.b=0;

			bool uc=m_plug.update_color || m_update_color;

			var fv0=new Vector3(1,0,0);
			var fv1=new Vector3(0,1,0);
			var right=new Vector3(1,1,1);

			var uvs=m_uvs;
			var vtx_colors=m_colors;
			foreach (var block in m_blocks) {
				if (block==null) {break;}
				if (block.use_count<=0) {continue;}
				for (int loop=block.use_count,i=16-1;i>=0;i--) {
					var ptcl=block.ptcls[i];
					if (ptcl.frame==float.MaxValue) {continue;}
					// Each particle owns four vertices starting at idx_top + i*4.
					int pi=block.idx_top+(i<<2);
					float t,rate;
					if (enable_proc) {
						if (ptcl.frame>=0) {
							t=ptcl.frame+=elapsed_frame;
						} else {
							t=ptcl.frame=-ptcl.frame;
						}
						// Past 16 frames the quad is cleared and the slot freed at once, with no
						// final draw.
						if (ptcl.frame>16) {
							ClearVtx(pi);

							ptcl.frame=float.MaxValue;
							block.use_count--;
							m_active_num--;
							if ((--loop)==0) {break;}
							continue;
						} else {
							rate=t/16;
						}
					} else {
						t=ptcl.frame;
						rate=t/16;
					}

					var fv0op=fv0;
					var fv1op=fv1;

					float sx,sy;
					{
						
						float size_rate=rate;
						// Size falls linearly from 10 at birth to 1 at rate 1. Example: rate 0.25
						// gives 7.75, so the axes span 89·7.75 ≈ 690 units before transform scale.
						sx=10+size_rate*-9;
						sy=10+size_rate*-9;
					}

					right.x=89*sx;
					right.y=89*sy;

					float color_rate;
					{
						float col_rate=rate;

						color_rate=col_rate;
					}

					{
					// Alpha rises with age, from zero at birth to the plug's full alpha at the end
					// of life.
					col0.a=base_color.a*color_rate;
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

						// Subtracting the translation just added leaves vertex positions relative
						// to the transform's translation.
						pos.x-=trans_trs_pos.x;
						pos.y-=trans_trs_pos.y;
						pos.z-=trans_trs_pos.z;

						float cx=right.x*trans_trs_scale.x;
						float cy=right.y*trans_trs_scale.y;
						fv0op.x=fv0op.x*cx;
						fv0op.y=fv0op.y*cx;
						fv0op.z=fv0op.z*cx;

						fv1op.x=fv1op.x*cy;
						fv1op.y=fv1op.y*cy;
						fv1op.z=fv1op.z*cy;

						{
							//描画更新
							SetVtxPos(pi,ref pos,ref fv0op,ref fv1op);
							if (uc) {
								SetVtxColor(vtx_colors,pi,ref col0);
							} else {
								SetVtxAlpha(vtx_colors,pi,ref col0);
							}
						}
					}
					// Stops after use_count live particles have been handled.
					if ((--loop)==0) {break;}
				}
			}
		}
	}//class
}//namespace
