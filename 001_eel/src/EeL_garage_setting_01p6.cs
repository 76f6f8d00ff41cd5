/*
 * Drives a pooled quad-particle effect. Update runs Anim, which spawns particles while the emitter
 * is enabled and then calls Animation. Animation ages every live particle and rewrites its four
 * vertices, UVs and colors, and Update then copies the vertices and UVs into the mesh. Particles
 * live in one Block of 16 Ptcl slots. A slot is free when its frame equals float.MaxValue, and
 * Block.use_count and the inherited m_active_num count the live ones. Each particle starts on an
 * ellipse around the emitter, moves outward with a speed that eases to zero and drifts along an
 * accelerating offset, while its size grows and its color and alpha fade to zero.
 */
using System;
using UnityEngine;
using rhyme;
namespace eel
{
	/// <summary>
	/// garage_setting_01用
	/// </summary>
	class EeL_garage_setting_01p6 : rymFXParticle2Base
	{
		/// <summary>
		/// One particle's state. frame doubles as the free marker (float.MaxValue), and right after
		/// spawning it holds a negative overdue age that Animation turns positive on its first
		/// pass.
		/// </summary>
		class Ptcl
		{
			// [use,global]
			public float frame = float.MaxValue;
			// [set,global]
			public Vector3 pos;
			public Vector3 init_pos;
			public float life;
			/// <summary>
			/// Unit direction from the emitter to the spawn point. Animation scales it by the
			/// per-frame weight blended from w0 and w1.
			/// </summary>
			public Vector3 speed;
			public Quaternion rot;
			public float scale_x;
			public float scale_y;
			/// <summary>
			/// Random bits. Bit 16 and bit 17 decide whether the quad's U and V are mirrored.
			/// </summary>
			public uint unique;
			/// <summary>
			/// Per-frame acceleration step: (0, 0.001, 0) rotated by the emitter rotation, times
			/// lossyScale unless that scale is 1 on every axis.
			/// </summary>
			public Vector3 fv0;
			/// <summary>
			/// Speed weight at birth (4 plus a random offset) and at end of life (0), blended by
			/// the squared life fraction.
			/// </summary>
			public float w0;
			public float w1;
		}
		/// <summary>
		/// Holds 16 slots whose quads occupy 64 consecutive vertices from idx_top. use_count lets
		/// Animation skip an empty block and stop once every live slot is drawn.
		/// </summary>
		class Block
		{
			public int use_count= 0;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[1<<4];
			public Block(int idx)
			{
				idx_top =idx;
				for(int i=0;i<1<<4;i++) ptcls[i] = new Ptcl();
			}
		}
		/// <summary>
		/// A single block gives 16 slots, matching the 16 quads built in Init.
		/// </summary>
		Block[] m_blocks = new Block[1<< 0];
		public EeL_garage_setting_01p6():base(6){ }
		public override void Init()
		{
			// m_max_ptcl_num is 10, while the pool and the mesh hold 16 quads.
			m_max_ptcl_num =10;
			Vector2[] uvs ={new Vector2(),new Vector2(),new Vector2(),new Vector2()};
			// Builds 16 quads, one per slot, with vertex color white times real_color.
			InitMesh(1<<4,new Color(1,1,1,1)*m_plug.real_color,uvs);
			// Block i starts at vertex i*64, because 16 quads of four vertices take 64 vertices.
			for(int i=0;i<1<<0;i++) { m_blocks[i] = new Block(i*64); }
		}
		public override void Update(Camera camera,float elapsed_frame)
		{
			// Anim both spawns and animates, so vertices and UVs are final before they are copied
			// into m_mesh.
			Anim(elapsed_frame,m_fx.GetCurFrame(),true);
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		void Anim(float elapsed_frame,float cur_frame,bool enable_skip)
		{
			float local_frame = cur_frame - m_plug.start; // particle2は0は1フレーム目なので補正をかける　ついでにstart_timeも足しこんでおく
			// エミッタ
			bool emit_enable = m_plug.IsEnable(cur_frame);
			// 生成部分
 			if(emit_enable && CanEmit())
			{
				// m_emit_frame counts frames until the next spawn. A value of -k after this
				// subtraction means the spawn is k frames overdue.
				m_emit_frame -= elapsed_frame;
				if(m_emit_frame <= 0.0f)
				{
					Vector3 trans = m_plug.transform.position;
					Quaternion rot_quat = m_plug.transform.rotation;
					rymMatrix3x3 rot_mtx; rot_mtx = new rymMatrix3x3(); rot_mtx.FromQuaternion(ref rot_quat);
					Vector3 scale = m_plug.transform.lossyScale;
					// A lossyScale of 1 on all three axes is flagged by setting scale.x to
					// float.MaxValue, which later skips multiplying fv0 by the scale.
					if(Mathf.Abs(1-scale.x)<1e-06f&&
					   Mathf.Abs(1-scale.y)<1e-06f&&
					   Mathf.Abs(1-scale.z)<1e-06f){scale.x = float.MaxValue;}
					// Emits one particle per whole frame of debt, adding 1 on each pass. For
					// example, m_emit_frame at -2.5 spawns particles aged 2.5, 1.5 and 0.5 and
					// leaves the counter at 0.5.
					for(;m_emit_frame <=0.0f;m_emit_frame++)
					{
						float emit_local_frame = local_frame;
				        float emit_local_time = emit_local_frame / m_plug.frame_num;
				        // Age the particle would already have if it had spawned when due.
				        float frame = -m_emit_frame;
						float life = 30+m_rand.GetFloatSymmetry(20);
				        // A particle whose overdue age exceeds its random lifetime would expire on
				        // its first update, so it is not spawned.
				        if(frame <= life)
						{
							Ptcl ptcl = null;int x = m_find_x;int y = m_find_y;
							// Scans at most 16 slots, starting at m_find_x/m_find_y, for one whose
							// frame is float.MaxValue. On a hit, i is set to 0 to end the scan. If
							// none is free, ptcl stays null and the spawn is dropped.
							for(int i=1<<4;i>0;)
							{
								Block block = m_blocks[y];
								for(;x < (1<<4);x++,i--)
								{
									if(block.ptcls[x].frame == float.MaxValue)
									{ ptcl = block.ptcls[x];block.use_count++;m_active_num++;m_find_x=x+1;m_find_y=y;i=x=0|0;break; }
								}
								x=0;if(++y >=(1<<0))y=0;
							}
							m_find_x=x;m_find_y=y;
							if(ptcl != null)
							{
								ptcl.life= life;
				                // Stored negated so that Animation's first pass advances the
				                // particle by its whole overdue age at once.
				                ptcl.frame = -frame;
				                ptcl.init_pos = trans;
								rot_mtx.GetRotate(out ptcl.fv0,0,0.001f*1,0);
								if(scale.x != float.MaxValue)
								{
				                    ptcl.fv0.x *= scale.x;
				                    ptcl.fv0.y *= scale.y;
				                    ptcl.fv0.z *= scale.z;
				                }
								float theta = m_rand.GetFloat(2*Mathf.PI);
								// The spawn point lies on an ellipse with half-widths 12.5 along x
								// and 100 along y. For example, theta 0 gives (0, 100, 0).
								ptcl.pos.x = rymSinCos.Sin(theta) * 12.5f;
								ptcl.pos.y = rymSinCos.Cos(theta) * 100.0f;
								ptcl.pos.z = 0;float angle1 = m_rand.GetFloatSymmetry(2 * Mathf.PI);rymUtil.QuaternionZXY(out ptcl.rot,angle1,0,0);
								// The normalized spawn offset makes particles fly straight outward
								// from the emitter.
								ptcl.speed = ptcl.pos;ptcl.speed.Normalize();
				                float emit_local_value, emit_local_value_2;
								// One random offset shared by both axes keeps the quad square at
								// 75 plus that offset.
								float rand = m_rand.GetFloatSymmetry(10);
								emit_local_value = (75.0f)+rand;
								emit_local_value_2 = (75.0f)+rand;
								ptcl.scale_x = emit_local_value;ptcl.scale_y = emit_local_value_2;
								ptcl.unique = m_rand.GetUIntMax();
								ptcl.w0 = 4 + m_rand.GetFloatSymmetry(2);
								ptcl.w1 = 0;
							}
						}
					}
				}
			}
			Animation(elapsed_frame);
		}
		void Animation(float elapsed_frame)
		{
			// 描画のための準備
			Vector3 trans,scale;Quaternion rot_quat;rymMatrix3x3 rot_mtx;
			Vector3 loc_trans, loc_up , loc_side;Quaternion loc_rot;
			// GetTRS supplies the emitter's current position, rotation, scale and rotation matrix.
			// world_flg says whether particle offsets must be multiplied by scale.
			bool world_flg  = GetTRS(out trans,out rot_quat,out scale,out rot_mtx,out loc_trans,out loc_up,out loc_side);
			// With zero elapsed frames, particles are redrawn at their current age without
			// advancing or expiring.
			bool update_frame = elapsed_frame >0 ? true :false; // 更新全体かclear用か
			Vector2 uv0 = new Vector2(0, 0);Vector2 uv1 = new Vector2(1, 1);
			// color使う
			Vector2 min_uv = new Vector2(),max_uv = new Vector2();
			Color color = m_plug.real_color;Color loc_color = new Color();
			m_update_color =true;Vector3 scale_vec = new Vector3(1,1,1);
			Vector2[] uvs = this.m_uvs;Color[] colors =this.m_colors;
			foreach(Block block in m_blocks)
			{
				// Blocks fill m_blocks in order, so the first null ends the walk.
				if(block == null) break;
				if(block.use_count > 0)
				{
					// Live-slot count at the start. The slot loop stops as soon as this many live
					// particles have been handled.
					uint use_cnt = (uint)block.use_count;
			        for(int c=(1<<4)-1;c>= 0;c--)
			        {
						Ptcl ptcl = block.ptcls[c];
			            if(ptcl.frame == float.MaxValue) continue;
						// First of this slot's four vertices.
						int idx_v = block.idx_top+(c*4);
						float local_frame,local_time,frame_decrement ; // fram_decの宣言が激しい(早過ぎたらまだ使ってない未来の変数まで宣言しちゃう)ので外に出した
			            if(update_frame)
						{
							// A non-negative frame advances by elapsed_frame. A negative one marks
							// a fresh spawn, whose overdue age becomes both its frame and this
							// pass's movement step.
							if(ptcl.frame >= 0) { frame_decrement = elapsed_frame; ptcl.frame += frame_decrement; }
							else { frame_decrement = -ptcl.frame; ptcl.frame = frame_decrement; }// fadeoutで突然変わったときの初期動作
			                // Expired particles clear their quad and return their slot to the
			                // pool.
			                if(ptcl.frame > ptcl.life)
							{
								ClearVtx(idx_v);ptcl.frame = float.MaxValue;block.use_count--;m_active_num--;
								if(--use_cnt == 0) break;else continue;
							}
							// local_time runs from 0 to 1 over the lifetime and drives every curve
							// below.
							local_frame = ptcl.frame;local_time = local_frame / ptcl.life;
							// 速度計算
							{
							float w;
							float w_local_time =local_time;
							w_local_time *= w_local_time;
							// w eases from w0 to w1 with the square of local_time. With w0 = 4 and
							// w1 = 0, local_time 0.5 gives w = 3.
							w = ptcl.w0 +(ptcl.w1 - ptcl.w0)*w_local_time;
							// Distance moved this pass is w times the frames advanced.
							frame_decrement = w * frame_decrement;
			                ptcl.pos.x += ptcl.speed.x * frame_decrement;
			                ptcl.pos.y += ptcl.speed.y * frame_decrement;
			                ptcl.pos.z += ptcl.speed.z * frame_decrement;
					}
						}
						else { local_frame = ptcl.frame;local_time = local_frame/ptcl.life;}
						loc_rot = ptcl.rot; // コンデンスさせる
						{
					        float emit_local_time;
						float anim_scale;
						{
						emit_local_time = local_time;
						// 2t - t^2 rises from 0 to 1 and flattens at the end, so anim_scale grows
						// from 1 to 1.5. At t = 0.5 it is 1.375.
						emit_local_time = -emit_local_time*(emit_local_time -2);
						anim_scale = (1+0.5f*emit_local_time);
						}
			            scale_vec.x = ptcl.scale_x * anim_scale;
			            scale_vec.y = ptcl.scale_y *	anim_scale;
						}
						{
							{
								float emit_local_value_5;
								float emit_local_time_2 = local_time;
								// Alpha stays full until local_time 0.25, then falls linearly to 0
								// at 1. For example, 0.625 gives 1 - 0.375*1.3333 = 0.5.
								if(emit_local_time_2 < 0.1f)
								{
									emit_local_time_2 *=10.0f;
									emit_local_value_5 = 1.0f;
								}
								else if(emit_local_time_2 <0.25f)
								{
									emit_local_time_2 = (emit_local_time_2-0.09999999f)*6.6666667f;
									emit_local_value_5 =1.0f;
								}
								else
								{
									emit_local_time_2 = (emit_local_time_2-0.25f)*1.3333334f;
									emit_local_value_5 = 1.0f - emit_local_time_2;
								}
								loc_color.a = color.a * emit_local_value_5;
							}
							{
								float emit_local_value_2;
								float emit_local_time_2 = local_time;
								// Red stays full until 0.2, drops to about 0.2524 by 0.4, then
								// falls linearly to 0 at 1.
								if(emit_local_time_2 < (0.2f))
								{
									emit_local_time_2 *=5;
									emit_local_value_2 = 1.0f;
								}
								else if(emit_local_time_2 < (0.4f))
								{
									emit_local_time_2 = (emit_local_time_2-0.2f)*5;
									emit_local_value_2 = 1-0.7475536f*emit_local_time_2;
								}
								else
								{
									emit_local_time_2 = (emit_local_time_2 - 0.4f)*1.6666666f;
									emit_local_value_2 = 0.25244635f+-0.25244635f*emit_local_time_2;
								}
								loc_color.r = color.r * emit_local_value_2;
							}
							{
								float emit_local_value_3;
								float emit_local_time_2 = local_time;
								// Green starts near 0.753, falls to about 0.378 at 0.2 and to
								// about 0.2524 at 0.4, then reaches 0 at 1. The segments meet, so
								// the curve stays continuous.
								if(emit_local_time_2 < (0.2f))
								{
									emit_local_time_2 *=5.0f;
									emit_local_value_3 =0.75342464f+-0.375734f*emit_local_time_2;
								}
								else if(emit_local_time_2 < (0.4f))
								{
									emit_local_time_2 =(emit_local_time_2 - (0.2f))*5.0f;
									emit_local_value_3 = 0.377691f+-0.12524483f*emit_local_time_2;
								}
								else
								{
									emit_local_time_2 =(emit_local_time_2 - (0.4f))*1.6666666f;
									emit_local_value_3 = 0.25244635f+-0.25244635f*emit_local_time_2;
								}
								loc_color.g = color.g * emit_local_value_3;
							}
							{
								float emit_local_value_4;
								float emit_local_time_2 = local_time;
								// Blue goes from about 0.503 to about 0.2524 by 0.2, holds there
								// until 0.4, then reaches 0 at 1.
								if(emit_local_time_2 < (0.2f))
								{
									emit_local_time_2 *=5.0f;
									emit_local_value_4 = 0.502935f+-0.250489f*emit_local_time_2;
								}
								else if(emit_local_time_2 < (0.4f))
								{
									emit_local_time_2 =(emit_local_time_2 - (0.2f))*5.0f;
									emit_local_value_4 = 0.25244635f;
								}
								else
								{
									emit_local_time_2 =(emit_local_time_2 - (0.4f))*1.6666666f;
									emit_local_value_4 = 0.25244635f+-0.25244635f*emit_local_time_2;
								}
								loc_color.b = color.b * emit_local_value_4;
							}
						}
						// uvを反転させる処理を準備したとこ
						if((ptcl.unique & (1<<16)) == 0){ min_uv.x = uv1.x;max_uv.x = uv0.x; } else { min_uv.x = uv0.x;max_uv.x = uv1.x; }
						if((ptcl.unique & (1<<17)) == 0){ min_uv.y = uv1.y;max_uv.y = uv0.y; } else {min_uv.y = uv0.y;max_uv.y = uv1.y; }
						// 座標計算
						if(world_flg  == true) // 変換不要の場合は何も変換しない
						{
							// ワールドにしないとできない計算
							loc_trans.x = ptcl.pos.x * scale.x;loc_trans.y = ptcl.pos.y * scale.y;loc_trans.z = ptcl.pos.z * scale.z;
						} else {loc_trans = ptcl.pos;}
						// The offset is rotated by the emitter's current rotation and moved to its
						// current position, so these particles follow the emitter.
						rot_mtx.GetRotate(out loc_trans,ref loc_trans);
			            loc_trans.x = loc_trans.x + trans.x;loc_trans.y = loc_trans.y + trans.y;loc_trans.z = loc_trans.z + trans.z;
			            {
						float frame = ptcl.frame;
						// dist is the triangular number frame*(frame+1)/2, summing one fv0 step
						// per elapsed frame. For example, frame 10 gives 55 times fv0.
						float dist = frame* 0.5f*(frame+1);
						loc_trans.x = loc_trans.x + dist*ptcl.fv0.x;loc_trans.y = loc_trans.y + dist*ptcl.fv0.y;loc_trans.z = loc_trans.z + dist*ptcl.fv0.z;
						}
						// Quad axes come from the particle's own rotation through Rot2VecBB.
						Rot2VecBB(out loc_up,out loc_side,ref loc_rot);
						// Removing the emitter position after the acceleration offset leaves the
						// vertex position relative to the emitter.
						loc_trans.x = loc_trans.x - trans.x;loc_trans.y = loc_trans.y - trans.y;loc_trans.z = loc_trans.z - trans.z;
						// Up is stretched by the animated x size and side by the y size, each
						// times the emitter scale.
						float x_value = scale_vec.x * scale.x;
						float y_value = scale_vec.y * scale.y;
			            loc_up.x = loc_up.x*x_value;loc_up.y = loc_up.y*x_value;loc_up.z = loc_up.z*x_value;
			            loc_side.x = loc_side.x*y_value;loc_side.y = loc_side.y*y_value;loc_side.z = loc_side.z*y_value;
						// 頂点座標を設定
						SetVtxPos(idx_v,ref loc_trans,ref loc_up,ref loc_side);
						// uvを設定
						SetVtxUV(uvs,idx_v,ref min_uv,ref max_uv);
						// 色を設定
						SetVtxColor(colors,idx_v,ref loc_color);
						// Stop once every live particle counted at the start has been drawn.
						if(--use_cnt == 0) break;
					}
		         }
			}
		}
	}
}
