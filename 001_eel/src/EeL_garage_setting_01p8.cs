/*
 * Draws a flash quad centered on the emitter. Anim spawns a particle every 20 frames while the
 * emitter is enabled and then calls Animation, which ages, expires and redraws particles before
 * Update hands vertices and UVs to the mesh. Slots come from one Block of 16 Ptcl, free when frame
 * is float.MaxValue. Every particle has a fixed 30-frame life, a zero offset and the emitter's
 * current rotation. Over its life the quad narrows horizontally, while its color rises from black
 * to full real_color and then loses blue, then green and red, until it is black again.
 */
using UnityEngine;
using rhyme;
namespace eel
{
	/// <summary>
	/// garage_setting_01用
	/// </summary>
	class EeL_garage_setting_01p8 : rymFXParticle2Base
	{
		/// <summary>
		/// Minimal particle state. frame holds the age (float.MaxValue when free, negative right
		/// after spawn), pos holds the offset (set to zero at spawn) and unique holds random bits
		/// for UV mirroring.
		/// </summary>
		class Ptcl
		{
			// [use,global]
			public float frame = float.MaxValue;
			// [set,global]
			public Vector3 pos;
			public Vector3 init_pos;
			public uint unique;
		}
		/// <summary>
		/// 16 slots whose quads start at vertex idx_top. use_count counts the live ones.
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
		Block[] m_blocks = new Block[1<< 0];
		public EeL_garage_setting_01p8():base(8){ }
		public override void Init()
		{
			// m_max_ptcl_num is 1, while the block holds 16 slots.
			m_max_ptcl_num =1;
			Vector2[] uvs ={new Vector2(),new Vector2(),new Vector2(),new Vector2()};
			InitMesh(1<<4,new Color(1,1,1,1)*m_plug.real_color,uvs);
			for(int i=0;i<1<<0;i++) { m_blocks[i] = new Block(i*64); }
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
					// Adds 20 after each spawn, so one particle is due every 20 frames. Overdue by
					// 25 frames, m_emit_frame -25 spawns particles aged 25 and 5 and ends at 15.
					for(;m_emit_frame <=0.0f;m_emit_frame +=20)
					{
						float emit_local_frame = local_frame;
				        float emit_local_time = emit_local_frame / m_plug.frame_num;
				        float frame = -m_emit_frame;
				        // A spawn overdue by more than the fixed 30-frame life is skipped.
				        if(frame <= 30)
					{
						Ptcl ptcl = null;int x = m_find_x;int y = m_find_y;
						// Scans up to 16 slots for a free one. If none is free, ptcl stays null
						// and the spawn is dropped.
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
				                // Negated so the first Animation pass jumps the particle to its
				                // overdue age.
				                ptcl.frame = -frame;
				                ptcl.init_pos = trans;
								// Zero offset keeps the quad centered on the emitter.
								ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
								ptcl.unique = m_rand.GetUIntMax();
						}}
					}
				}
			}
			Animation(elapsed_frame);
		}
		void Animation(float elapsed_frame)
		{
			// 描画のための準備
			Vector3 trans,scale;Quaternion rot_quat;rymMatrix3x3 rot_mtx;
			Vector3 loc_trans, loc_up , loc_side;
			bool world_flg  = GetTRS(out trans,out rot_quat,out scale,out rot_mtx,out loc_trans,out loc_up,out loc_side);
			bool update_frame = elapsed_frame >0 ? true :false; // 更新全体かclear用か
			Vector2 uv0 = new Vector2(0, 0);Vector2 uv1 = new Vector2(1, 1);
			// color使う
			Vector2 min_uv = new Vector2(),max_uv = new Vector2();
			Color color = m_plug.real_color;Color loc_color = new Color();
			m_update_color =true;
			loc_color.a = color.a;
			// Unrotated quad axes. Each particle gets copies of them turned by the emitter
			// rotation.
			Vector3 base_up = new Vector3(1,0,0);
			Vector3 base_side = new Vector3(0,1,0);
			Vector3 scale_vec = new Vector3(1,1,1);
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
							if(ptcl.frame >= 0) { frame_decrement = elapsed_frame; ptcl.frame += frame_decrement; }
							else { frame_decrement = -ptcl.frame; ptcl.frame = frame_decrement; }// fadeoutで突然変わったときの初期動作
			                // Fixed 30-frame life instead of a per-particle one.
			                if(ptcl.frame > 30)
							{
								ClearVtx(idx_v);ptcl.frame = float.MaxValue;block.use_count--;m_active_num--;
								if(--use_cnt == 0) break;else continue;
							}
							local_frame = ptcl.frame;
							// 0.0333333 is 1/30, so local_time reaches 1 at the end of the
							// 30-frame life.
							local_time = local_frame * 0.03333333f;
						}
						else { local_frame = ptcl.frame;local_time = local_frame * 0.03333333f;}
						// Reset for every particle, because Rot2Vec and the scaling below
						// overwrite loc_up and loc_side in place.
						loc_up = base_up;loc_side = base_side;
						{
						float anim_scale;
						float emit_local_time = local_time;
						// The width factor 1 - 0.9e, with e = 2t - t^2, narrows the quad from 250
						// to 25 while the height stays 250. t = 0.5 gives 250*0.325 = 81.25.
						emit_local_time = -emit_local_time*(emit_local_time -2);
						anim_scale = (1+-0.9f*emit_local_time);
						scale_vec.x = 250 * anim_scale;
						scale_vec.y = 250;}
						{
							{
								float emit_local_value_r,emit_local_value_g,emit_local_value_b;
								float emit_local_time_2 = local_time;
								// All channels rise together from 0 to 1 by t = 0.2. Until 0.5,
								// red holds while green drops to about 0.503 and blue to 0. After
								// that, red and green fall to 0 and blue stays 0.
								if(emit_local_time_2 < 0.2f)
								{
									emit_local_time_2 *=5;
									emit_local_value_r = emit_local_time_2;
									emit_local_value_g = emit_local_time_2;
									emit_local_value_b = emit_local_time_2;
								}
								else if(emit_local_time_2 < 0.5f)
								{
									emit_local_time_2 = (emit_local_time_2-0.2f)*3.3333333f;
									emit_local_value_r = 1;
									emit_local_value_g = 1+-0.49706474f*emit_local_time_2;
									emit_local_value_b = 1-emit_local_time_2;
								}
								else
								{
									emit_local_time_2 = (emit_local_time_2-0.5f)*2;
									emit_local_value_r = 1-emit_local_time_2;
									emit_local_value_g = 0.50293523f+-0.50293523f*emit_local_time_2;
									emit_local_value_b = 0;
								}
								loc_color.r = color.r * emit_local_value_r;
								loc_color.g = color.g * emit_local_value_g;
								loc_color.b = color.b * emit_local_value_b;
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
						// pos is zero, so the rotated offset is zero as well.
						rot_mtx.GetRotate(out loc_trans,ref loc_trans);
						// ↓関数の形つかうか矩形つかいてーんなら出す
						Rot2Vec(ref loc_up, ref loc_side, ref rot_mtx);
			            // Adding and then removing trans leaves loc_trans relative to the emitter.
			            loc_trans.x = loc_trans.x + trans.x;loc_trans.y = loc_trans.y + trans.y;loc_trans.z = loc_trans.z + trans.z;
						loc_trans.x = loc_trans.x - trans.x;loc_trans.y = loc_trans.y - trans.y;loc_trans.z = loc_trans.z - trans.z;
						// Up is stretched by the animated width and side by the height, each times
						// the emitter scale.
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
