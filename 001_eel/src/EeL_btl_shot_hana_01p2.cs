/*
 * Emits a single camera-facing flash every 100 frames at the plug, using one Block of 16 pooled
 * slots, and plays it over a fixed 15-frame life. Update counts down the emission timer, claims a
 * free slot and records the plug's world position and rotation at that moment. UpdateRender then
 * ages each live particle, retires those past 15 frames, and rewrites its quad with a growing size
 * and a fading color ramp. A slot's frame field carries its state: float.MaxValue means free, and
 * a negative value means just spawned with that lag.
 */
using UnityEngine;
using rhyme;


namespace eel{
	internal class EeL_btl_shot_hana_01p2 : rymFXParticle2Base
	{
		class Ptcl
		{
			public float frame = System.Single.MaxValue;

			public Vector3 pos;
			public Vector3 init_pos;
			public rymMatrix3x3 init_rot;
			/// <summary>
			/// Random bits; bits 16 and 17 choose UV flips.
			/// </summary>
			public uint unique;
		};

		class Block
		{
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];
			public Block(int idx)
			{
				// Four vertices per slot from idx_top, so the 16 slots cover 64 vertices.
				idx_top = idx;
				for (int i = 0; i < 16; i++) ptcls[i] = new Ptcl();
			}
		};

		Block[] m_blocks = new Block[1];


		public EeL_btl_shot_hana_01p2():base(2)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num = 1;
			Vector2[] uvs = {new Vector2(), new Vector2(), new Vector2(), new Vector2()};
			InitMesh(16, m_plug.real_color*new Color(1.0f,1.0f,1.0f,1.0f), uvs);
			for( int i = 0; i < m_blocks.Length; i++ )
			{
				m_blocks[i] = new Block(i*64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			Update(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		void Update(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float frame = cur_frame-m_plug.start;

			bool is_emit = m_plug.IsEnable(cur_frame);

			if( is_emit && CanEmit() )	// 放出する条件.
			{
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= 0 )	// 指定フレームになったら放出.
				{
					Vector3 pos = m_plug.transform.position;
					Quaternion rot = m_plug.transform.rotation;
					rymMatrix3x3 mtx = new rymMatrix3x3();
					mtx.FromQuaternion( ref rot );

					// One emission per 100 owed frames, with the next one 100 frames later. A lag
					// above the 15-frame life skips the spawn.
					for( ; m_emit_frame <= 0; m_emit_frame += 100 )	// 間隔調整.
					{
						float rate = frame / m_plug.frame_num;
						float late_frame = -m_emit_frame;

						const float life_width = 15;
						if( late_frame > life_width ) continue;

						Ptcl ptcl = null;
						int find_x = m_find_x;
						int find_y = m_find_y;
						// Ring scan of the 16 slots from the saved cursor; a full pool leaves ptcl
						// null and the spawn is dropped.
						for( int i = 16; i > 0; )
						{
							Block block = m_blocks[find_y];
							for( ; find_x < 16; find_x++, i-- )
							{
								if( block.ptcls[find_x].frame == float.MaxValue )
								{
									ptcl = block.ptcls[find_x];
									block.use_count++;
									m_active_num++;
									m_find_x = find_x + 1;
									m_find_y = find_y;
									i = 0;
									break;
								}
							}
							find_x = 0;
							if( ++find_y >= 1 ) find_y = 0;
						}	m_find_x = find_x; m_find_y = find_y;

						if( ptcl == null ) continue;

						// A negative frame marks a newborn; its first render pass advances it by
						// the lag.
						ptcl.frame = -late_frame;
						ptcl.init_pos = pos;
						ptcl.init_rot = mtx;

						ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0.0f;

						ptcl.unique = m_rand.GetUIntMax();

					}
				}
			}

			UpdateRender(elapsed_frame);
		}

		void UpdateRender(float elapsed_frame)
		{
			Vector3 plug_pos, plug_scl, rot2vec_x, rot2vec_z, rot2vec_y;
			Quaternion plug_rot;
			rymMatrix3x3 plug_mtx;
			bool plug_trs = GetTRS( out plug_pos, out plug_rot, out plug_scl, out plug_mtx, out rot2vec_x, out rot2vec_z, out rot2vec_y );

			bool update_vel = elapsed_frame > 0;

			Color real_color = m_plug.real_color;
			m_update_color = true;


			Vector2 uv0 = new Vector2(0,0);
			Vector2 uv1 = new Vector2(1,1);
			Vector2 uv0_tmp = new Vector2();
			Vector2 uv1_tmp = new Vector2();

			// local rot.
			Quaternion camera_rot = rymFXObject._cam_rot*new Quaternion(0.0f, 0.0f, 0.0f, 1.0f);
			Color color_tmp = new Color();

			Vector3 scl_tmp = new Vector3(1,1,1);

			Vector2[] uvs = m_uvs;
			Color[] colors = m_colors;
			{
				Vector3 rot2vec_x_tmp;
				Vector3 rot2vec_z_tmp;
				{
					color_tmp.a = real_color.a;
					Rot2Vec( out rot2vec_x_tmp, out rot2vec_z_tmp, ref camera_rot );
				}

				foreach( Block block in m_blocks )
				{
					if( block == null ) break;

					if( block.use_count <= 0 ) continue;
					int use_count = block.use_count;
					for( int i = block.ptcls.Length-1; i >= 0; i-- )
					{
						Ptcl ptcl = block.ptcls[i];

						if( ptcl.frame == float.MaxValue ) continue;

						int index = block.idx_top + (i<<2);

						float full_t;
						if( update_vel )
						{
							// 死亡判定.
							if( ptcl.frame >= 0 ) ptcl.frame += elapsed_frame;
							else { ptcl.frame = -ptcl.frame; }
							// Fixed 15-frame life; retiring clears the quad and frees the slot.
							if( ptcl.frame > 15 )
							{
								ClearVtx(index);
								ptcl.frame = float.MaxValue;

								block.use_count--;
								m_active_num--;
								if( --use_count == 0 ) break;
								continue;
							}

							float t0 = ptcl.frame / 15.0f;
							full_t = t0;
						}
						else
						{
							float t0 = ptcl.frame / 15.0f;
							full_t = t0;
						}


						rot2vec_x = rot2vec_x_tmp;
						rot2vec_z = rot2vec_z_tmp;

						// scl.
						{
							float t0 = full_t;
							// Width grows from 0.25 to 2.5 and height from 0 to 2.5 over the life,
							// so the flash starts with zero height; at t 0.5 it is 1.375 by 1.25.
							float scl_x = 0.1f +0.9f*t0;
							float scl_y = t0;
							scl_tmp.x = 2.5f * scl_x;
							scl_tmp.y = 2.5f * scl_y;
						}


						// col overwrite.
						float t0_col_r;
						float t0_col_g;
						float t0_col_b;

						float t0_col_rgb = full_t;
						// Color ramp: white to (1, 0.753, 0.753) by t 0.2, to (0.503, 0, 0.190) by
						// 0.5, then to black at 1, each piece linear and meeting the next at its
						// ends. At t 0.1 the factor is 0.5, and green and blue are about 0.877.
						if( t0_col_rgb < 0.2f )
						{
							t0_col_rgb *= 5.0f;
							t0_col_r = 1.0f;
							t0_col_g = 1f + (-0.24657492f*t0_col_rgb);
							t0_col_b = 1f + (-0.24657492f*t0_col_rgb);
						}
						else if( t0_col_rgb < 0.5f )
						{
							t0_col_rgb = (t0_col_rgb - 0.2f) * 3.333333f;
							t0_col_r = 1.0f + (-0.49706465f*t0_col_rgb);
							t0_col_g = 0.75342508f + (-0.75342508f*t0_col_rgb);
							t0_col_b = 0.75342508f + (-0.563601f*t0_col_rgb);
						}
						else
						{
							t0_col_rgb = (t0_col_rgb - 0.5f) * 2.0f;
							t0_col_r = 0.502934933f + (-0.502934933f*t0_col_rgb);
							t0_col_g = 0f;
							t0_col_b = 0.189823836f + (-0.189823836f*t0_col_rgb);
						}


						color_tmp.r = real_color.r * t0_col_r;
						color_tmp.g = real_color.g * t0_col_g;
						color_tmp.b = real_color.b * t0_col_b;

						if( (ptcl.unique & 0x00010000) == 0 ) {
							uv0_tmp.x = uv1.x;
							uv1_tmp.x = uv0.x; }else{
							uv0_tmp.x = uv0.x;
							uv1_tmp.x = uv1.x; }

						if( (ptcl.unique & 0x00020000) == 0 ) {
							uv0_tmp.y = uv1.y;
							uv1_tmp.y = uv0.y; }else{
							uv0_tmp.y = uv0.y;
							uv1_tmp.y = uv1.y; }


						Vector3 pos = ptcl.pos;
						if( plug_trs )
						{
							pos.x *= plug_scl.x;
							pos.y *= plug_scl.y;
							pos.z *= plug_scl.z;
						}
						{
							ptcl.init_rot.GetRotate( out pos, ref pos );

							// The quad sits at its birth position relative to the plug's current
							// position, so it stays where it was spawned even if the plug moves
							// later.
							pos.x += ptcl.init_pos.x;
							pos.y += ptcl.init_pos.y;
							pos.z += ptcl.init_pos.z;

							pos.x -= plug_pos.x;
							pos.y -= plug_pos.y;
							pos.z -= plug_pos.z;

							// The camera-facing axes are scaled by the age-driven size times plug
							// scale.
							rot2vec_x.x *= scl_tmp.x*plug_scl.x;
							rot2vec_x.y *= scl_tmp.x*plug_scl.x;
							rot2vec_x.z *= scl_tmp.x*plug_scl.x;
							rot2vec_z.x *= scl_tmp.y*plug_scl.y;
							rot2vec_z.y *= scl_tmp.y*plug_scl.y;
							rot2vec_z.z *= scl_tmp.y*plug_scl.y;

							SetVtxPos( index, ref pos, ref rot2vec_x, ref rot2vec_z );
						}

						SetVtxUV( uvs, index, ref uv0_tmp, ref uv1_tmp );
						SetVtxColor( colors, index, ref color_tmp );

						// Stops once every live slot counted at the start has been visited.
						if( --use_count == 0 ) break;
					}
				}
			}
		}
	};
};
