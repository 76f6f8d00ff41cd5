/*
 * Emits and animates a set of billboard particles. Three blocks of 16 slots back a 48-quad mesh.
 * Each Update spends elapsed time on batches of up to three particles per 2 frames while the plug
 * is enabled, then ages, moves and redraws the live particles before copying vertices and UVs into
 * the mesh. Particles start inside an elliptical region with a shaped random depth, move outward
 * at a speed that eases to zero by the end of life, and dip in size while fading in and then out.
 * A frame of float.MaxValue marks a free slot.
 */
using UnityEngine;

namespace eel
{
	//----------------
	internal class EeL_btl_crumble01_km01_a05p1 : rhyme.rymFXParticle2Base
	{
		//----------------
		private	Block[]	m_blocks = new Block[3];

		//----------------
		public	EeL_btl_crumble01_km01_a05p1() : base(1) {}

		//================
		// 初期化
		//----------------
		public override void Init()
		{
			m_max_ptcl_num = 45;

			InitMesh(
				48,
				new Color( 0.502935f, 0.502935f, 0.491194f, 1f ) * m_plug.real_color,
				new Vector2[4]{ new Vector2(), new Vector2(), new Vector2(), new Vector2() }
			);
			for ( int i = 0; i < 3; ++i ) {
				// 16 slots times 4 vertices is 64 per block, so block i's quads start at vertex
				// i*64.
				m_blocks[i] = new Block( i * 64 );	// rym_fx_particle ってほぼ固定で64使用してた。
			}
		}

		//================
		// 更新
		//----------------
		public override void Update( Camera camera, float elapsed_frame )
		{
			float cur_frame = m_fx.GetCurFrame();
			Update_( elapsed_frame, cur_frame, true );
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		//================
		// 更新
		//----------------
		private void Update_( float elapsed_frame, float cur_frame, 
			bool enable_skip )
		{
			float local_frame = cur_frame - m_plug.start;
			bool is_enable = m_plug.IsEnable( cur_frame );

			// 発生
			if ( is_enable && CanEmit() ) {
				// Elapsed time is spent in 2-frame batches: elapsed 3 from 0 gives batches at -3
				// and -1 and leaves m_emit_frame at 1.
				m_emit_frame -= elapsed_frame;
				if ( m_emit_frame <= 0 ) {
					Vector3 pp = m_plug.transform.position;

					while ( m_emit_frame <= 0 ) {
						float i_frame = local_frame;
						float t = i_frame / m_plug.frame_num;
						for ( int i = 0; i < 3; ++i ) {
							float life = 45 + m_rand.GetFloatSymmetry( 15 );
							// A particle is skipped when its life is shorter than how long ago
							// this batch was due.
							if ( m_emit_frame < -( life ) ) continue;

							Ptcl p = null;
							int find_x = m_find_x;
							int find_y = m_find_y;
							// The ring search starts at the saved cursor and scans whole blocks
							// until 48 slots are counted or a free one is found. If none is free,
							// the particle is dropped.
							int find_num = 48;
							for ( ; find_num > 0; ) {
								Block blk = m_blocks[find_y];
								for ( ; find_x < 16; find_x++, --find_num ) {
									if ( blk.ptcls[find_x].frame == float.MaxValue ) {
										p = blk.ptcls[find_x];
										blk.use_count++;
										m_active_num++;
										m_find_x = find_x + 1;
										m_find_y = find_y;
										find_num = 0;
										break;
									}
								}
								find_x = 0;
								if ( ++find_y >= 3 ) find_y = 0;
							}
							// The scan's end point, the start of the block after the last one
							// scanned, is saved for the next search.
							m_find_x = find_x;
							m_find_y = find_y;
							if ( p == null ) continue;

							p.life = life;
							// The negative emit time becomes the starting age on the first
							// UpdatePtcl.
							p.frame = m_emit_frame;
							p.init_pos = pp;

							//--------------------
							float sin, cos;
							rhyme.rymSinCos.Get( m_rand.GetFloat(Mathf.PI), out sin, out cos );
							// Taking the square root of the random radius pushes samples outward,
							// and x is squeezed to 0.10 while y gets 0.75.
							float r = rhyme.rymUtil.FastSqrt( m_rand.GetFloat() );
							p.pos.x = 0.10f * r * sin;
							p.pos.y = 0.75f * r * cos;

							//--------------------
							float phi = ( Mathf.PI / 2 ) * r;
							float sinp, cosp;
							rhyme.rymSinCos.Get( phi, out sinp, out cosp );
							phi = m_rand.GetFloatSymmetry();
							if ( phi >= 0 ) {
								phi = 1 - ( phi * phi );
							} else {
								phi = -1 + ( phi * phi );
							}
							// The random s becomes ±(1-s²) with the sign of s, and
							// sqrt(cos(PI/2*r)) shrinks the depth to 0 at r=1. At r=0 and s=0.5, z
							// is 4*0.75 = 3.
							p.pos.z = 4 * phi * rhyme.rymUtil.FastSqrt( cosp );

							//--------------------
							float ev = ( Mathf.PI / 2 ) + 
								m_rand.GetFloatSymmetry( ( Mathf.PI * 3 / 2 ) );
							rhyme.rymUtil.QuaternionZXY( out p.rot, ev, 0, 0 );
							p.speed = p.pos;
							p.speed.Normalize();
							rhyme.rymUtil.RotateZXY( ref p.speed, 
								m_rand.GetFloatSymmetry( Mathf.PI / 6 ),
								m_rand.GetFloatSymmetry( Mathf.PI / 6 ),
								m_rand.GetFloatSymmetry( Mathf.PI / 6 )
							);

							//--------------------
							float r1 = m_rand.GetFloatSymmetry( 0.25f );
							float sx = 2f + r1;
							float sy = 2f + r1;
							p.scale_x = sx;
							p.scale_y = sy;
							uint flip_x = m_rand.GetUIntMax();
							p.unique = flip_x;
						}
						m_emit_frame += 2;	// 2 cycle は固定にした方が良い。（特の変更の可能性が見えません）
					}
				}
			}

			UpdatePtcl( elapsed_frame );
		}

		//================
		// 更新
		//----------------
		private void UpdatePtcl( float elapsed_frame )
		{
			//--------------------
			// 行列
			//--------------------
			Vector3 mv_vec, mv_scale, ep_pos, ep_size, gd_vec;
			Quaternion mv_rota;
			rhyme.rymMatrix3x3 mv_matrix;
			bool is_scale = GetTRS( out mv_vec, out mv_rota, out mv_scale, 
				out mv_matrix, out ep_pos, out ep_size, out gd_vec );

			//--------------------
			bool inc_frame = elapsed_frame > 0;
			Vector2 uv0_1 = new Vector2( 0, 0 );
			Vector2 uv1_1 = new Vector2( 1, 1 );
			Vector2 uv_0;
			Vector2 uv_1;
			uv_0 = new Vector2();
			uv_1 = new Vector2();

			Color color = m_plug.real_color;
			Color ncolor;
			ncolor = new Color();
			// This makes update_color true on every call, so full colours carrying the
			// per-particle alpha are written each frame.
			m_update_color = true;
			// RGB is scaled by the factors from Init's mesh colour, and alpha is set per particle
			// below.
			ncolor.r = color.r * 0.502935f;
			ncolor.g = color.g * 0.502935f;
			ncolor.b = color.b * 0.491194f;
			bool update_color = ( m_plug.update_color || m_update_color );

			//--------------------
			Quaternion mv_rot;
			mv_rot = new Quaternion();
			Vector3 mv_scl = new Vector3( 1, 1, 1 );

			Vector2[] uvs = m_uvs;
			Color[] colors = m_colors;

			foreach ( var b in m_blocks ) {
				if ( b == null ) break;
				if ( b.use_count == 0 ) continue;

				int use = b.use_count;
				for ( int j = 15; j >= 0; --j ) {
					Ptcl p = b.ptcls[j];
					if ( p.frame == float.MaxValue ) continue;

					// .ptcls の配列順は気にしないで良い。
					// .ptcls の配列順と b.idx_top の対応が同じだから。
					int i = b.idx_top + ( j << 2 );

					//--------------------
					// フレーム進行
					//--------------------
					float frame, life_rate, abs_frame;
					// When no time has elapsed, particles are redrawn at their current age without
					// moving or expiring.
					if ( inc_frame ) {
						if ( p.frame >= 0 ) {
							abs_frame = elapsed_frame;
							p.frame += abs_frame;
						} else {
							// On the first update after emission, the negative frame becomes the
							// catch-up age.
							abs_frame = -p.frame;
							p.frame = abs_frame;
						}

						// An expired particle has its quad cleared and its slot returned to the
						// pool, keeping both counters in step.
						if ( p.frame > p.life ) {
							ClearVtx( i );
							p.frame = float.MaxValue;
							b.use_count--;
							m_active_num--;
							if ( --use == 0 ) break;
							continue;
						}

						frame = p.frame;
						life_rate = frame / p.life;

						float r;
						float inv_life = life_rate;
						// The ease-out 2x-x² lowers speed from 0.04 per frame at birth to 0 at the
						// end of life. At life_rate 0.5 it is 0.04*(1-0.75) = 0.01.
						inv_life = -inv_life * ( inv_life - 2 );
						r = 0.04f + ( -0.04f ) * inv_life;
						// Multiplying by abs_frame covers the whole catch-up age on a particle's
						// first update.
						r *= abs_frame;
						p.pos.x += p.speed.x * r;
						p.pos.y += p.speed.y * r;
						p.pos.z += p.speed.z * r;
					} else {
						frame = p.frame;
						life_rate = frame / p.life;
					}

					//--------------------
					mv_rot = p.rot;

					float scl_x;
					float scl_y;
					float inv_y = life_rate;
					// Size falls from 1 to 0.5 over the first 10% of life, then grows back to 1.
					// At life_rate 0.55 it is 0.5+0.5*0.5 = 0.75.
					if ( inv_y < 0.1f ) {
						inv_y *= 10.0f;
						scl_x = 1f + ( -0.5f ) * inv_y; // 1..0.5
						scl_y = 1f + ( -0.5f ) * inv_y; // 1..0.5
					} else {
						inv_y = ( inv_y - 0.1f ) * ( 1f / 0.9f );
						scl_x = 0.5f + ( 0.5f ) * inv_y; // 0.5..1
						scl_y = 0.5f + ( 0.5f ) * inv_y; // 0.5..1
					}
					mv_scl.x = p.scale_x * scl_x;
					mv_scl.y = p.scale_y * scl_y;

					float alpha;
					float inv_alpha = life_rate;
					// Alpha fades in over the first 20% of life and out over the rest, so at
					// life_rate 0.6 it is 1-0.5 = 0.5.
					if ( inv_alpha < 0.2f ) {
						inv_alpha *= 5.0f;
						alpha = inv_alpha; // 0..1
					} else {
						inv_alpha = ( inv_alpha - 0.2f ) * ( 1f / 0.8f );
						alpha = 1f - inv_alpha; // 1..0
					}
					ncolor.a = color.a * alpha;

					// When clear, bits 16 and 17 of the random value mirror the sprite
					// horizontally and vertically.
					if ( ( p.unique & 0x00010000 ) == 0 ) {
						uv_0.x = uv1_1.x;
						uv_1.x = uv0_1.x;
					} else {
						uv_0.x = uv0_1.x;
						uv_1.x = uv1_1.x;
					}
					if ( ( p.unique & 0x00020000 ) == 0 ) {
						uv_0.y = uv1_1.y;
						uv_1.y = uv0_1.y;
					} else {
						uv_0.y = uv0_1.y;
						uv_1.y = uv1_1.y;
					}

					//--------------------
					Vector3 mv_pos;
					if ( is_scale ) {
						mv_pos.x = p.pos.x * mv_scale.x;
						mv_pos.y = p.pos.y * mv_scale.y;
						mv_pos.z = p.pos.z * mv_scale.z;
					} else {
						mv_pos = p.pos;
					}
					mv_matrix.GetRotate( out mv_pos, ref mv_pos );

					//--------------------
					mv_pos.x += mv_vec.x;
					mv_pos.y += mv_vec.y;
					mv_pos.z += mv_vec.z;

					//--------------------
					// Sprite 向きベクトル取得
					Rot2VecBB( out ep_size, out ep_pos, ref mv_rot );

					//--------------------
					mv_pos.x -= mv_vec.x;
					mv_pos.y -= mv_vec.y;
					mv_pos.z -= mv_vec.z;

					// デフォルトのスケールを考慮する
					float tmp_x = mv_scl.x * mv_scale.x;
					float tmp_y = mv_scl.y * mv_scale.y;
					ep_size.x *= tmp_x;
					ep_size.y *= tmp_x;
					ep_size.z *= tmp_x;
					ep_pos.x *= tmp_y;
					ep_pos.y *= tmp_y;
					ep_pos.z *= tmp_y;

					//--------------------
					// Vertex を更新
					SetVtxPos( i, ref mv_pos, ref ep_size, ref ep_pos );
					rhyme.rymFXParticle2Base.SetVtxUV( uvs, i, ref uv_0, ref uv_1 );
					if ( update_color ) {
						rhyme.rymFXParticle2Base.SetVtxColor( colors, i, ref ncolor );
					} else {
						rhyme.rymFXParticle2Base.SetVtxAlpha( colors, i, ref ncolor );
					}

					// 破砕するといつの間にか後ろから消えていくのを防ぐ。
					// 前から消えても全然問題無し。『生きている』PTCL数がこれだけあるという
					// 事実は変わらないので。
					if ( --use == 0 ) break;
				}
			}
		}

		//----------------
		private class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			/// <summary>
			/// float.MaxValue marks a free slot, and any other value is the age in frames.
			/// </summary>
			public float frame = float.MaxValue;
			public float life;
			public Vector3 speed;
			public Quaternion rot;
			public float scale_x;
			public float scale_y;
			public uint unique;
		};

		//----------------
		private class Block
		{
			public int use_count;
			/// <summary>
			/// This is the first vertex of the block's 64-vertex range, so slot j's quad starts at
			/// idx_top + 4j.
			/// </summary>
			public int idx_top;
			public Ptcl[] ptcls;
			public Block( int idx )
			{
				idx_top = idx;
				ptcls = new Ptcl[16];
				for ( int i = 0; i < 16; ++i ) ptcls[i] = new Ptcl();
			}
		}
	}
}
