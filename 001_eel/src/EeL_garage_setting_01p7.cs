/*
 * Runs a pooled sprite-sheet particle effect. Update calls Anim, which spawns particles while the
 * emitter is enabled and then calls Animation to age, move and redraw every live one before the
 * vertices and UVs reach the mesh. Two Blocks of 16 Ptcl slots back 32 quads, and a slot is free
 * when its frame is float.MaxValue. Each particle records the emitter's position and rotation at
 * birth and is drawn from those, so it stays where it was spawned instead of following the
 * emitter. The spawn interval and the initial speed both depend on progress through the emitter's
 * own timeline. Over its life a particle steps through 16 atlas cells while shrinking and losing
 * green and blue.
 */
using System;
using UnityEngine;
using rhyme;
namespace eel
{
	/// <summary>
	/// garage_setting_01用
	/// </summary>
	class EeL_garage_setting_01p7 : rymFXParticle2Base
	{
		class Ptcl
		{
			// [use,global]
			public float frame = float.MaxValue;
			// [set,global]
			public Vector3 pos;
			/// <summary>
			/// Emitter position at spawn, used as the particle's origin in Animation.
			/// </summary>
			public Vector3 init_pos;
			/// <summary>
			/// Rotation at birth. Animation rotates the particle's offset with it instead of with
			/// the emitter's current rotation.
			/// </summary>
			public rymMatrix3x3 init_rot;
			public float life;
			public Vector3 speed;
			public Quaternion rot;
			public float scale_x;
			public float scale_y;
			public uint unique;
			/// <summary>
			/// Per-frame acceleration step: (0, 0.4, 0) rotated by init_rot, times lossyScale
			/// unless that scale is 1 on all axes.
			/// </summary>
			public Vector3 fv0;
			public float w0;
			public float w1;
		}
		/// <summary>
		/// 16 slots whose quads start at vertex idx_top. use_count counts the live slots.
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
		/// Two blocks give 32 slots, matching the 32 quads from InitMesh.
		/// </summary>
		Block[] m_blocks = new Block[1<< 1];
		public EeL_garage_setting_01p7():base(7){ }
		/// <summary>
		/// Minimum corners of a 4 by 4 atlas with cells 0.25 wide, ordered left to right along the
		/// row at V 0.75, then 0.5, 0.25 and 0. Animation indexes it by life fraction.
		/// </summary>
		static Vector2[] ms_uvs = {
			new Vector2(0,1*0.75f),new Vector2(0.25f,1*0.75f),new Vector2(0.5f,1*0.75f),new Vector2(0.75f,1*0.75f),
			new Vector2(0,2*0.25f),new Vector2(0.25f,2*0.25f),new Vector2(0.5f,2*0.25f),new Vector2(0.75f,2*0.25f),
			new Vector2(0,1*0.25f),new Vector2(0.25f,1*0.25f),new Vector2(0.5f,1*0.25f),new Vector2(0.75f,1*0.25f),
			new Vector2(0,4*0f),new Vector2(0.25f,4*0f),new Vector2(0.5f,4*0f),new Vector2(0.75f,4*0f)
		};
		public override void Init()
		{
			m_max_ptcl_num =24;
			Vector2[] uvs ={new Vector2(),new Vector2(),new Vector2(),new Vector2()};
			InitMesh(1<<5,new Color(1,1,1,1)*m_plug.real_color,uvs);
			// Block i starts at vertex i*64, since 16 quads of four vertices take 64.
			for(int i=0;i<1<<1;i++) { m_blocks[i] = new Block(i*64); }
		}
		public override void Update(Camera camera,float elapsed_frame)
		{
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
				m_emit_frame -= elapsed_frame;
				if(m_emit_frame <= 0.0f)
				{
					Vector3 trans = m_plug.transform.position;
					Quaternion rot_quat = m_plug.transform.rotation;
					rymMatrix3x3 rot_mtx; rot_mtx = new rymMatrix3x3(); rot_mtx.FromQuaternion(ref rot_quat);
					Vector3 scale = m_plug.transform.lossyScale;
					if(Mathf.Abs(1-scale.x)<1e-06f&&
					   Mathf.Abs(1-scale.y)<1e-06f&&
					   Mathf.Abs(1-scale.z)<1e-06f){scale.x = float.MaxValue;}
					// Each pass spawns at most one particle and then moves m_emit_frame forward by
					// emit_cnt, repaying the overdue time one interval at a time.
					while(m_emit_frame <=0.0f)
					{
						float emit_local_frame = local_frame;
				        // Progress through the emitter's timeline, used by the speed factor and
				        // the spawn interval below.
				        float emit_local_time = emit_local_frame / m_plug.frame_num;
				        float frame = -m_emit_frame;
						float life = 32+m_rand.GetFloatSymmetry(8);
				        // A particle overdue by more than its 32-plus-random life would expire at
				        // once, so it is skipped, but the interval is still consumed.
				        if(frame <= life)
						{
							Ptcl ptcl = null;int x = m_find_x;int y = m_find_y;
							// Scans up to 32 slots across both blocks, wrapping y back to block 0
							// after block 1. A null ptcl means no free slot was found and the
							// spawn is dropped.
							for(int i=1<<5;i>0;)
							{
								Block block = m_blocks[y];
								for(;x < (1<<4);x++,i--)
								{
									if(block.ptcls[x].frame == float.MaxValue)
									{ ptcl = block.ptcls[x];block.use_count++;m_active_num++;m_find_x=x+1;m_find_y=y;i=x=0|0;break; }
								}
								x=0;if(++y >=(1<<1))y=0;
							}
							m_find_x=x;m_find_y=y;
							if(ptcl != null)
							{
								ptcl.life= life;
				                // Negated so Animation's first pass advances the particle by its
				                // whole overdue age.
				                ptcl.frame = -frame;
				                ptcl.init_pos = trans;
				                ptcl.init_rot = rot_mtx;
				                ptcl.init_rot.GetRotate(out ptcl.fv0,0,0.0004f*1000,0);
								if(scale.x != float.MaxValue)
								{
				                    ptcl.fv0.x *= scale.x;
				                    ptcl.fv0.y *= scale.y;
				                    ptcl.fv0.z *= scale.z;
				                }
								float theta = m_rand.GetFloat(2*Mathf.PI);
								// Spawn point on an ellipse with half-widths 10 along x and 100
								// along y.
								ptcl.pos.x = rymSinCos.Sin(theta) * 10.0f;
								ptcl.pos.y = rymSinCos.Cos(theta) * 100.0f;
								ptcl.pos.z = 0;float angle1 = m_rand.GetFloatSymmetry(2 * Mathf.PI);rymUtil.QuaternionZXY(out ptcl.rot,angle1,0,0);
								ptcl.speed = ptcl.pos;ptcl.speed.Normalize();
				                float emit_local_value,emit_local_value_2;
				                {
								float anim_hint2 = emit_local_time;
								// The speed factor falls linearly from 1 to 0.1 over the first
								// half of the emitter timeline and stays at 0.1 after. For
								// example, emit_local_time 0.25 gives 1 - 0.9*0.5 = 0.55.
								if(anim_hint2 < 0.5f)
								{ anim_hint2 *= 2;emit_local_value = (1.0f + -0.9f * anim_hint2);}
								else { anim_hint2 = (anim_hint2 - 0.5f)*2;emit_local_value = 0.1f;}// no cmd , has keyframe
							}
							// After this, speed is no longer unit length: its length equals that
							// factor.
							ptcl.speed.x = ptcl.speed.x * emit_local_value;
							ptcl.speed.y = ptcl.speed.y * emit_local_value;
							ptcl.speed.z = ptcl.speed.z * emit_local_value;
								float rand = m_rand.GetFloatSymmetry(10);
								// Square size of 50 plus one shared random offset.
								emit_local_value = (50.0f)+rand;
								emit_local_value_2 = (50.0f)+rand;
								ptcl.scale_x = emit_local_value;ptcl.scale_y = emit_local_value_2;
								ptcl.unique = m_rand.GetUIntMax();
								ptcl.w0 = 4 + m_rand.GetFloatSymmetry(2);
								ptcl.w1 = 0;
							}
				        }
				      float emit_cnt;
					{
					float emit_local_value;
					float anim_hint1 = emit_local_time;
					// The spawn interval grows from 1 frame to 2 with the square of progress over
					// the first half, then stays at 2. emit_local_time 0.25 gives 1 + 0.5^2 =
					// 1.25.
					if(anim_hint1 < 0.5f)
					{ anim_hint1 *= 2;anim_hint1 *= anim_hint1;emit_local_value = 1+anim_hint1*1;}
					else { anim_hint1 = (anim_hint1 - 0.5f)*2;emit_local_value = 2;} // no keyframe cmd, has factor
					// The interval is clamped to at least 1 frame, so each pass raises
					// m_emit_frame by at least 1 and the loop ends.
					emit_cnt = emit_local_value >=1 ? emit_local_value :1;}
				      m_emit_frame += emit_cnt;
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
			bool world_flg  = GetTRS(out trans,out rot_quat,out scale,out rot_mtx,out loc_trans,out loc_up,out loc_side);
			bool update_frame = elapsed_frame >0 ? true :false; // 更新全体かclear用か
			Vector2 uv0 = new Vector2(0, 0);Vector2 uv1 = new Vector2(1, 1);
			// color使う
			Vector2 min_uv = new Vector2(),max_uv = new Vector2();
			Color color = m_plug.real_color;Color loc_color = new Color();
			m_update_color =true;
			// Red and alpha follow real_color unchanged, so they are set once for all particles.
			// Only green and blue vary per particle.
			loc_color.r = color.r;loc_color.a = color.a;Vector3 scale_vec = new Vector3(1,1,1);
			Vector2[] uvs = this.m_uvs;Color[] colors =this.m_colors;
			foreach(Block block in m_blocks)
			{
				if(block == null) break;
				if(block.use_count > 0)
				{
					uint use_cnt = (uint)block.use_count;
			        for(int c=(1<<4)-1;c>= 0;c--)
			        {
						Ptcl ptcl = block.ptcls[c];
			            if(ptcl.frame == float.MaxValue) continue;
						int idx_v = block.idx_top+(c*4);
						float local_frame,local_time,frame_decrement ; // fram_decの宣言が激しい(早過ぎたらまだ使ってない未来の変数まで宣言しちゃう)ので外に出した
			            if(update_frame)
						{
							// A negative frame marks a fresh spawn. Its overdue age becomes both
							// the frame and this pass's movement step.
							if(ptcl.frame >= 0) { frame_decrement = elapsed_frame; ptcl.frame += frame_decrement; }
							else { frame_decrement = -ptcl.frame; ptcl.frame = frame_decrement; }// fadeoutで突然変わったときの初期動作
			                // Expired particles clear their quad and free their slot.
			                if(ptcl.frame > ptcl.life)
							{
								ClearVtx(idx_v);ptcl.frame = float.MaxValue;block.use_count--;m_active_num--;
								if(--use_cnt == 0) break;else continue;
							}
							local_frame = ptcl.frame;local_time = local_frame / ptcl.life;
							// 速度計算
							{
							float w;
							float w_local_time =local_time;
							w_local_time *= w_local_time;
							// The speed weight eases from w0 (about 4) to 0 with the squared life
							// fraction.
							w = ptcl.w0 +(ptcl.w1 - ptcl.w0)*w_local_time;
							frame_decrement = w * frame_decrement;
			                ptcl.pos.x += ptcl.speed.x * frame_decrement;
			                ptcl.pos.y += ptcl.speed.y * frame_decrement;
			                ptcl.pos.z += ptcl.speed.z * frame_decrement;
					}
						}
						else { local_frame = ptcl.frame;local_time = local_frame/ptcl.life;}
						loc_rot = ptcl.rot; // コンデンスさせる
						{
						float anim_scale;
						{
						float emit_local_time = local_time;
						// anim_scale shrinks from 1.2 at birth to 1.0 at the end along 2t - t^2. t
						// = 0.5 gives 1.2 - 0.15 = 1.05.
						emit_local_time = -emit_local_time*(emit_local_time -2);
						anim_scale = (1.2f+-0.2f*emit_local_time);}
			            scale_vec.x = ptcl.scale_x * anim_scale;
			            scale_vec.y = ptcl.scale_y *	anim_scale;
						}
						{
							{
								float emit_local_value_3,emit_local_value_2;
								float emit_local_time_2 = local_time;
								// Using the same eased e = 2t - t^2, green falls from 1 to about
								// 0.2524 and blue from 1 to 0.
								emit_local_time_2 = -emit_local_time_2*(emit_local_time_2 -2);
								emit_local_value_3 = 1+-0.7475536f*emit_local_time_2;
								emit_local_value_2 = 1-emit_local_time_2;
								loc_color.g = color.g * emit_local_value_3;
								loc_color.b = color.b * emit_local_value_2;
							}
						}
						// uvを反転させる処理を準備したとこ
						if((ptcl.unique & (1<<16)) == 0){ min_uv.x = uv1.x;max_uv.x = uv0.x; } else { min_uv.x = uv0.x;max_uv.x = uv1.x; }
						if((ptcl.unique & (1<<17)) == 0){ min_uv.y = uv1.y;max_uv.y = uv0.y; } else {min_uv.y = uv0.y;max_uv.y = uv1.y; }
						{
							uint emit_local_value_1;
							{
						{
					        // Atlas cell index from life fraction. The factor 15.999 keeps
					        // local_time 1 in cell 15, and local_time 0.5 gives cell 7.
					        emit_local_value_1 = (uint)(15.999f*local_time);
						}
						}
						// uvのカウントを逆にする
						if((ptcl.unique & (1<<16)) == 0){
							min_uv.x = min_uv.x - (1.0f - ms_uvs[emit_local_value_1].x) + 0.25f;
							max_uv.x = min_uv.x - 0.25f;
						}else{
							min_uv.x = min_uv.x + (ms_uvs[emit_local_value_1].x);
							max_uv.x = min_uv.x + 0.25f;
						}
						// V follows the same rule with bit 17. Cell 7 unmirrored spans V from 0.5
						// to 0.75.
						if((ptcl.unique & (1<<17)) == 0){
							min_uv.y = min_uv.y -(1.0f - ms_uvs[emit_local_value_1].y) + 0.25f;
							max_uv.y = min_uv.y - 0.25f;
						}else{
							min_uv.y = min_uv.y + (ms_uvs[emit_local_value_1].y);
							max_uv.y = min_uv.y + 0.25f;
						}}
						// 座標計算
						if(world_flg  == true) // 変換不要の場合は何も変換しない
						{
							// ワールドにしないとできない計算
							loc_trans.x = ptcl.pos.x * scale.x;loc_trans.y = ptcl.pos.y * scale.y;loc_trans.z = ptcl.pos.z * scale.z;
						} else {loc_trans = ptcl.pos;}
						// The offset is rotated by the spawn rotation and placed at the spawn
						// position, not at the emitter's current transform.
						ptcl.init_rot.GetRotate(out loc_trans,ref loc_trans);// ptcl側で下記を呼んでやらないといけない.
			            loc_trans.x = loc_trans.x + ptcl.init_pos.x;loc_trans.y = loc_trans.y + ptcl.init_pos.y;loc_trans.z = loc_trans.z + ptcl.init_pos.z;
						// 本来rotateしないとダメだがとりあえずinitで良いや
			            {
						float frame = ptcl.frame;
						// Acceleration starts one frame late. For frame f of at least 1, the
						// offset is (f-1)f/2 steps of fv0, so frame 10 gives 45. Earlier frames
						// get none.
						if(1 <= frame)
						{frame--;
						float dist = frame* 0.5f*(frame+1);
						loc_trans.x = loc_trans.x + dist*ptcl.fv0.x;loc_trans.y = loc_trans.y + dist*ptcl.fv0.y;loc_trans.z = loc_trans.z + dist*ptcl.fv0.z;}
						}
						// Rot2Vec, not Rot2VecBB, builds the quad axes from the particle rotation
						// here.
						Rot2Vec(out loc_up,out loc_side,ref loc_rot);
						// Subtracting the current emitter position gives a position relative to
						// the emitter, so a moved emitter leaves earlier particles behind.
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
