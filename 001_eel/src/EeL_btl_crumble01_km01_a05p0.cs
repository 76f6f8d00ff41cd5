/*
 * Emits and animates a group of billboard particles. Init builds a 96-quad mesh and six blocks of
 * 16 particle slots. Each Update first spends elapsed time on emission, adding a batch of up to
 * six particles for every 2 frames while the plug is enabled, then ages, moves and redraws the
 * live particles and copies the vertices and UVs into the mesh. A slot is free when its frame is
 * float.MaxValue. Each block's use_count and m_active_num must stay in step with that marker,
 * because the update loop uses them to stop early.
 */
using UnityEngine;

namespace eel
{
	//----------------
	internal class EeL_btl_crumble01_km01_a05p0 : rhyme.rymFXParticle2Base
	{
		//----------------
		private	Block[]	m_blocks = new Block[6];

		//----------------
		public	EeL_btl_crumble01_km01_a05p0() : base(0) {}

		//================
		// 初期化
		//----------------
		public override void Init()
		{
			m_max_ptcl_num = 90;

			InitMesh(
				96,
				new Color( 0.502935f, 0.502935f, 0.502935f, 1f ) * m_plug.real_color,
				new Vector2[4]{ new Vector2(), new Vector2(), new Vector2(), new Vector2() }
			);
			for ( int i = 0; i < 6; ++i ) {
				// Each particle uses 4 vertices, so 16 slots need 64, and block i starts at vertex
				// i*64 (block 2 at 128).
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
				// Elapsed time pulls m_emit_frame down and each batch pays back 2: with elapsed 5
				// from 0, batches run at -5, -3 and -1, leaving 1.
				m_emit_frame -= elapsed_frame;
				if ( m_emit_frame <= 0 ) {
					Vector3 pp = m_plug.transform.position;
					Quaternion qr = m_plug.transform.rotation;
					rhyme.rymMatrix3x3 mtx = new rhyme.rymMatrix3x3();
					mtx.FromQuaternion( ref qr );
					Vector3 sc = m_plug.transform.lossyScale;	// データ化した時に予期しない値になってしまうので直接参照しています。
					// A scale within 1e-6 of 1 on every axis is flagged through sc.x, so the
					// velocity vectors below are left unscaled.
					if ( Mathf.Abs(1-sc.x) < 1e-6f && Mathf.Abs(1-sc.y) < 1e-6f && Mathf.Abs(1-sc.z) < 1e-6f ) {
						sc.x = float.MaxValue;	// スケールが 1 の時は memo_scale_* を無視するという意味
					}

					while ( m_emit_frame <= 0 ) {
						float i_frame = local_frame;
						float t = i_frame / m_plug.frame_num;
						for ( int i = 0; i < 6; ++i ) {
							float life = 45 + m_rand.GetFloatSymmetry( 15 );
							// The negative m_emit_frame says how long ago this batch was due, so a
							// particle with a shorter life would already be dead and is skipped.
							if ( m_emit_frame < -( life ) ) continue;

							Ptcl p = null;
							// The ring search starts at the saved cursor and scans whole blocks
							// until 96 slots are counted or a free one is found. If none is free,
							// p stays null and the particle is dropped.
							int find_x = m_find_x;
							int find_y = m_find_y;
							int find_num = 96;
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
								if ( ++find_y >= 6 ) find_y = 0;
							}
							// The cursor is saved where the scan ended, at the first slot of the
							// block after the last one scanned.
							m_find_x = find_x;
							m_find_y = find_y;
							if ( p == null ) continue;

							p.life = life;
							// The negative emit time becomes the particle's starting age on its
							// first UpdatePtcl.
							p.frame = m_emit_frame;
							p.init_pos = pp;
							Vector3 v;
							// fv0 is a per-frame drift and fv1 a per-frame acceleration, both
							// rotated by the emitter and multiplied by its scale unless the scale
							// was flagged as 1.
							mtx.GetRotate( out v, 0, 0.04f, -0.04f );
							if ( sc.x != float.MaxValue ) {
								v.x *= sc.x;
								v.y *= sc.y;
								v.z *= sc.z;
							}
							p.fv0 = v;
							mtx.GetRotate( out v, 0, -0.002f, 0 );
							if ( sc.x != float.MaxValue ) {
								v.x *= sc.x;
								v.y *= sc.y;
								v.z *= sc.z;
							}
							p.fv1 = v;
							// The start offset is spread by 4 in x and 0.8 in y, and its direction
							// becomes the travel direction below.
							p.pos.x = m_rand.GetFloatSymmetry( 4 );
							p.pos.y = m_rand.GetFloatSymmetry( 0.8f );
							p.pos.z = 0;
							float ev = m_rand.GetFloatSymmetry( 2f * Mathf.PI );
							rhyme.rymUtil.QuaternionZXY( out p.rot, ev, 0, 0 );
							p.speed = p.pos;
							p.speed.Normalize();
							rhyme.rymUtil.RotateZXY( ref p.speed, 
								m_rand.GetFloatSymmetry( Mathf.PI / 6 ),
								m_rand.GetFloatSymmetry( Mathf.PI / 6 ),
								m_rand.GetFloatSymmetry( Mathf.PI / 6 )
							);
							float sx = 0.25f + m_rand.GetFloatSymmetry( 0.125f );
							float sy = 0.25f + m_rand.GetFloatSymmetry( 0.125f );
							p.scale_x = sx;
							p.scale_y = sy;
							// Bits 16 and 17 of this random value choose the UV flips in
							// UpdatePtcl.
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
			// GetTRS supplies the emitter translation, scale and rotation matrix, and is_scale
			// says whether the scale applies to the offsets.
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

			Color color = new Color(
				m_plug.real_color.r * 0.502935f,
				m_plug.real_color.g * 0.502935f,
				m_plug.real_color.b * 0.502935f,
				m_plug.real_color.a
			);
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

				// This counts down the live particles so the slot loop can stop once all of them
				// in the block are handled.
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
					if ( inc_frame ) {
						// A negative frame means this is the first update after emission. It
						// becomes the catch-up age and also drives the first move: a particle
						// emitted at -3 starts at frame 3.
						if ( p.frame >= 0 ) {
							abs_frame = elapsed_frame;
							p.frame += abs_frame;
						} else {
							abs_frame = -p.frame;
							p.frame = abs_frame;
						}

						// An expired particle has its quad cleared and its slot returned to the
						// free pool.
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

						float move_rate = 0.04f * abs_frame;
						p.pos.x += p.speed.x * move_rate;
						p.pos.y += p.speed.y * move_rate;
						p.pos.z += p.speed.z * move_rate;
					} else {
						frame = p.frame;
						life_rate = frame / p.life;
					}

					//--------------------
					mv_rot = p.rot;

					// The shrink is quadratic: life_rate 0.5 gives 1-0.8*0.25 = 0.8 of the base
					// size.
					float inv_y = life_rate;
					inv_y *= inv_y;
					float scl_x = 1f + ( -0.8f ) * inv_y; // 0.2..1
					float scl_y = 1f + ( -0.8f ) * inv_y; // 0.2..1
					mv_scl.x = p.scale_x * scl_x;
					mv_scl.y = p.scale_y * scl_y;

					// A clear bit swaps the u range to 1..0 and mirrors the sprite, and bit 17
					// does the same for v.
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

					// fv0
					float velocity1 = p.frame;
					// The position adds fv0 times the age plus fv1 times 1+2+...+frame =
					// frame(frame+1)/2, so at frame 10 it gains 10 fv0 + 55 fv1.
					mv_pos.x += velocity1 * p.fv0.x;
					mv_pos.y += velocity1 * p.fv0.y;
					mv_pos.z += velocity1 * p.fv0.z;

					// fv1
					float velocity2 = 0.5f * velocity1 * ( velocity1 + 1 );
					mv_pos.x += velocity2 * p.fv1.x;
					mv_pos.y += velocity2 * p.fv1.y;
					mv_pos.z += velocity2 * p.fv1.z;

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

					// Vertex を更新
					SetVtxPos( i, ref mv_pos, ref ep_size, ref ep_pos );
					rhyme.rymFXParticle2Base.SetVtxUV( uvs, i, ref uv_0, ref uv_1 );
					if ( update_color ) {
						rhyme.rymFXParticle2Base.SetVtxColor( colors, i, ref color );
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

			public Vector3 fv0;
			public Vector3 fv1;
		};

		//----------------
		private class Block
		{
			/// <summary>
			/// This is the number of live slots in the block, which lets UpdatePtcl skip empty
			/// blocks and stop early.
			/// </summary>
			public int use_count;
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
