/*
 * Emits small flame sprites from the plug's transform and animates them as quads in one shared
 * mesh. Each Update runs UpdateMesh, which turns the elapsed frames into emissions while the plug
 * is enabled and CanEmit allows. It then runs UpdateParticle, which ages each live particle, moves
 * it outward, shrinks and tints it, picks a cell of a 4x4 texture sheet and writes its four
 * vertices, UVs and colour. Slots live in one 16-entry Block, and a slot is free while its frame
 * is float.MaxValue. Update copies the vertex and UV arrays into the mesh only after both steps
 * have run.
 */
using UnityEngine;

using rhyme;

/* rymScript */
namespace eel {
	// 炎
	internal class EeL_btl_damage_fire_01p5 : rymFXParticle2Base {
		/// <summary>
		/// Only one Block exists, so the slot search in UpdateMesh always wraps find_y back to 0
		/// and every quad offset starts from idx_top 0.
		/// </summary>
		Block[] m_blocks = new Block[ 1 ];

		public EeL_btl_damage_fire_01p5() : base( 5 ) {
		}

		/// <summary>
		/// Lower-left corners of the 16 cells of a 4x4 texture sheet, listed left to right from the
		/// top row down; UpdateParticle indexes it by life fraction, so a particle plays through
		/// the sheet once over its life.
		/// </summary>
		static Vector2[] ms_uvs = {
			new Vector2( 0, 0.75f ),
			new Vector2( 0.25f, 0.75f ),
			new Vector2( 0.5f, 0.75f ),
			new Vector2( 0.75f, 0.75f ),

			new Vector2( 0, 0.5f ),
			new Vector2( 0.25f, 0.5f ),
			new Vector2( 0.5f, 0.5f ),
			new Vector2( 0.75f, 0.5f ),

			new Vector2( 0, 0.25f ),
			new Vector2( 0.25f, 0.25f ),
			new Vector2( 0.5f, 0.25f ),
			new Vector2( 0.75f, 0.25f ),

			new Vector2( 0, 0 ),
			new Vector2( 0.25f, 0 ),
			new Vector2( 0.5f, 0 ),
			new Vector2( 0.75f, 0 ),
		};

		// 各ポリゴンの変数
		class Ptcl {
			/// <summary>
			/// Offset from init_pos before rotation; it starts on a sphere of radius 0.1 and grows
			/// along speed on each playing pass.
			/// </summary>
			public Vector3 pos;
			public Vector3 init_pos;
			/// <summary>
			/// Emitter rotation captured at emission, so later turns of the emitter do not swing
			/// particles already in flight.
			/// </summary>
			public rymMatrix3x3 init_rot;

			public float life;

			public Vector3 speed; // 方向迄含めた速度

			public float scale_x; // パーティクルの拡大率
			public float scale_y;

			/// <summary>
			/// Only bits 16 and 17 are read, and they choose horizontal and vertical mirroring of
			/// the sprite cell.
			/// </summary>
			public uint unique; // 一意な値を用いる (bit採用判定)

			/// <summary>
			/// prev_pos and move_dir use x == float.MaxValue to mean nothing has been recorded yet.
			/// </summary>
			public Vector3 prev_pos;
			public Vector3 move_dir;

			/// <summary>
			/// Speed factor at birth; the step size eases toward w1, which is set to 0, by the
			/// square of the life fraction.
			/// </summary>
			public float w0;
			public float w1;

			/// <summary>
			/// float.MaxValue also marks the slot as free; a negative value holds the backlog of an
			/// emission that fell due mid-frame.
			/// </summary>
			public float frame = float.MaxValue; // 現在のframe
		}

		// ブロック
		class Block {
			public int use_count; // 現在動いているポリゴンの数

			public int idx_top; // このブロックの先頭Index
			public Ptcl[] ptcls = new Ptcl[ 16 ]; // パーティクル

			// ブロック
			public Block( int idx ) {
				idx_top = idx;
				for( int i = 0; i < 16; i++ ) ptcls[ i ] = new Ptcl( );
			}
		};

		public override void Init( ) {
			m_max_ptcl_num = 16;

			Vector2[] uvs = {
				new Vector2( 0, 0 ),
				new Vector2( 0, 0 ),
				new Vector2( 0, 0 ),
				new Vector2( 0, 0 ),
			};

			// These UVs are placeholders: UpdateParticle rewrites m_uvs for every drawn quad and
			// Update copies them into the mesh each frame.
			InitMesh( 16, new Color( 1, 1, 1, 1 ) * m_plug.real_color, uvs );

			// ブロック初期化
			for( int i = 0; i < 1; i++ ) {
				// Each block owns 64 vertex entries (16 quads of 4), so block i starts at i*64.
				m_blocks[ i ] = new Block( i << 6 );
			}
		}

		public override void Update( Camera camera, float elapsed_frame ) {
			UpdateMesh( elapsed_frame, m_fx.GetCurFrame( ), true );
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		void UpdateMesh( float elapsed_frame, float cur_frame, bool enable_skip ) {
			float spd = cur_frame - m_plug.start;
			bool enable = m_plug.IsEnable( cur_frame );
			if( enable && CanEmit( ) ) {
				// m_emit_frame counts down by elapsed time and each loop pass adds 1, so one
				// particle is due per frame; starting from 0, elapsed_frame 2.5 gives three
				// emissions with backlogs 2.5, 1.5 and 0.5.
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= 0 ) {
					Vector3 pos = m_plug.transform.position;

					Quaternion rot = m_plug.transform.rotation;
					rymMatrix3x3 mtx_rot = new rymMatrix3x3( );
					mtx_rot.FromQuaternion( ref rot );

					for( ; m_emit_frame <= 0; m_emit_frame += 1 + 0 ) {
						float cur_emit_frame = spd;
						float cur_frame_percent = ( float )cur_emit_frame / m_plug.frame_num;

						// emit_frame is how many frames ago this emission fell due.
						float emit_frame = -m_emit_frame;

						// Life is 24 frames plus a value from GetFloatSymmetry(8), and a backlog
						// longer than that life drops the emission.
						float life = ( 24 ) + m_rand.GetFloatSymmetry( 8 );
						if( emit_frame <= life ) {
							Ptcl p = null;
							int find_x = m_find_x;
							int find_y = m_find_y;
							// Scans at most 16 slots from the saved cursor, wrapping across
							// blocks; the first slot whose frame is float.MaxValue is claimed and
							// counted in use_count and m_active_num.
							for( int trace_y = 16; trace_y > 0; ) { // 同時に１６個しかEmitできない
								Block block = m_blocks[ find_y ];
								for( ; find_x < 16; ) {
									if( block.ptcls[ find_x ].frame == float.MaxValue ) {
										p = block.ptcls[ find_x ];
										block.use_count++;
										m_active_num++;
										m_find_x = find_x + 1;
										m_find_y = find_y;
										trace_y = 0;
										break; // for x
									}
									find_x++;
									trace_y--;
								}
								find_x = 0;
								find_y++;
								if( find_y >= 1 ) {
									find_y = 0;
								}
							}
							m_find_x = find_x;
							m_find_y = find_y;
							// With every slot busy the emission is skipped, but m_emit_frame still
							// advances.
							if( p == null ) {
								continue; // for emit
							}

							p.life = life; // < 生存時間
							// Negative by the backlog, so UpdateParticle's first pass ages and
							// moves the particle by that amount at once.
							p.frame = -emit_frame; // < 現在のフレーム
							p.init_pos = pos; // < 初期配置座標
							p.init_rot = mtx_rot; // < 初期の回転具合

							float rs, rc;
							rymSinCos.Get( m_rand.GetFloat( rymMath.TAU ), out rs, out rc );

							// The polar angle comes from a signed random value through a square
							// root: non-negative values land in 0..HALF_PI and negative ones in
							// HALF_PI..PI, which together with the random azimuth covers the whole
							// sphere.
							float z = m_rand.GetFloatSymmetry( );
							if( z >= 0 ) {
								z = rymUtil.FastSqrt( z ) * rymMath.HALF_PI;
							}
							else {
								z = rymMath.PI - rymUtil.FastSqrt( -z ) * rymMath.HALF_PI;
							}
							float zs, zc;
							rymSinCos.Get( z, out zs, out zc );

							// p.pos は相対初期座標
							p.pos.x = ( 0.1f ) * rs * zs;
							p.pos.y = ( 0.1f ) * rc * zs;
							p.pos.z = ( 0.1f ) * zc;

							// Speed is the unit vector of the start offset, so particles move
							// straight outward from the emission point.
							p.speed = p.pos;
							
							p.speed.Normalize( );

							float scale_x = 1;
							float scale_y = 1;
							{
								// One random offset is added to both axes, so scale_x always
								// equals scale_y.
								float v = m_rand.GetFloatSymmetry( 0.1f );
								scale_x = 0.4f + v;
								scale_y = 0.4f + v;
							}

							p.scale_x = scale_x;
							p.scale_y = scale_y;

							p.unique = m_rand.GetUIntMax( );

							p.w0 = 0.05f + m_rand.GetFloatSymmetry( 0.02f );
							p.w1 = 0;

							// 速度計算初期化
							p.prev_pos.x = float.MaxValue;
							p.move_dir.x = float.MaxValue;
						}
					}
				}
			}

			// パーティクル更新
			UpdateParticle( elapsed_frame );
		}
		void UpdateParticle( float elapsed_frame ) {
			Vector3 trans;
			Vector3 scale;
			Vector3 pos;
			Quaternion rot;
			Vector3 vx, vy;
			rymMatrix3x3 m;
			// When GetTRS reports a transform, the offset is scaled per axis; scale and trans are
			// applied to the quad size and vertex positions either way.
			bool has_trs = GetTRS( out trans, out rot, out scale, out m, out pos, out vx, out vy );

			// With zero or negative elapsed time particles are not aged, moved or expired, only
			// redrawn from their stored state.
			bool is_playing = ( elapsed_frame > 0 );

			// UV
			Vector2 uv_lb = new Vector2( 0, 0 );
			Vector2 uv_rt = new Vector2( 1, 1 );
			Vector2 cur_uv_lb, cur_uv_rt;

			Color real_color = m_plug.real_color;
			Color col = new Color( );
			// Red and alpha come straight from the plug colour; green and blue are set per
			// particle below.
			m_update_color = true;
				col.r = real_color.r;
				col.a = real_color.a;

			Vector3 v_scl = new Vector3( 1, 1, 1 );
			Vector2[] _uvs = m_uvs;
			Color[] _colors = m_colors;
			foreach( Block block in m_blocks ) {
				if( block == null ) break; // 最後まで見たかチェック

				if( block.use_count > 0 ) { // 誰かが使っているので処理実行
					// count lets the backward scan stop once every particle in use has been
					// handled.
					int count = block.use_count;
					for( int j = 15; j >= 0; j-- ) { // 逆に進む
						Ptcl p = block.ptcls[ j ];
						if( p.frame != float.MaxValue ) { // 存在チェック

							// Each particle owns four consecutive vertex entries, e.g. slot 3 of
							// block 0 starts at 12.
							int offset = block.idx_top + ( j << 2 ); // 雰囲気で使いことに気をつけて (次のパーティクル位置)

							float _time;
							float life_parsec;
							if( is_playing ) {
								float dt;
								if( p.frame >= 0 ) {
									dt = elapsed_frame;
									p.frame += elapsed_frame;
								}
								else { // -
									// A newly emitted particle holds minus its backlog, which
									// becomes both its age and this pass's step.
									dt = -p.frame;
									p.frame = dt;
								}
								// Past its life the quad is cleared and the slot is released by
								// resetting frame to float.MaxValue.
								if( p.frame > p.life ) {
									ClearVtx( offset );
									p.frame = float.MaxValue; // 生存切れ
									block.use_count--; // 誰かの使用数を減らす
									m_active_num--;
									if( --count == 0 ) break; // for j
									continue;
								}

								// expire
								_time = ( float )p.frame;
								life_parsec = _time / p.life;

								// speed
								{
									// The step eases from w0 toward w1 by the squared life
									// fraction; at half life it is w0 + (0 - w0) * 0.25 = 0.75 *
									// w0.
									float invlife_parsec = life_parsec;
									invlife_parsec *= invlife_parsec;
									float speed = p.w0 + ( p.w1 - p.w0 ) * invlife_parsec;

									dt *= speed;
								}

								// 速度計算
								p.pos.x += p.speed.x * dt;
								p.pos.y += p.speed.y * dt;
								p.pos.z += p.speed.z * dt;
							}
							else {
								// expire
								_time = ( float )p.frame;
								life_parsec = _time / p.life;
							}

							// 大きさ
							{
								float invlife_parsec = life_parsec;
								// Ease-out t*(2-t): width goes from 1 at birth to 0.5 at death,
								// e.g. at t = 0.5 it is 1 - 0.5*0.75 = 0.625, while height keeps
								// scale_y.
								invlife_parsec = -invlife_parsec * ( invlife_parsec - 2 );
								float r = 1 + ( -0.5f ) * invlife_parsec;
								v_scl.x = p.scale_x * r;
								v_scl.y = p.scale_y;
							}

							// 色
							{
								float r;
								float g;
								float mul_begin = life_parsec;

									// Both factors fall linearly to 0 over the life: the first
									// scales green from 0.753425 of the plug value, the second
									// scales blue from 0.127202.
									r = ( 0.753425f ) + ( -0.753425f ) * mul_begin;
									g = ( 0.127202f ) + ( -0.127202f ) * mul_begin;

								col.g = real_color.g * r;
								col.b = real_color.b * g;
							}

							// UV (ここだけ重いね)

							if( ( p.unique & ( 1 << 16 ) ) == 0 ) {
								cur_uv_lb.x = uv_rt.x;
								cur_uv_rt.x = uv_lb.x;
							}
							else {
								cur_uv_lb.x = uv_lb.x;
								cur_uv_rt.x = uv_rt.x;
							}

							if( ( p.unique & ( 1 << 17 ) ) == 0 ) {
								cur_uv_lb.y = uv_rt.y;
								cur_uv_rt.y = uv_lb.y;
							}
							else {
								cur_uv_lb.y = uv_lb.y;
								cur_uv_rt.y = uv_rt.y;
							}

							// Life fraction picks the sheet cell, e.g. 0.5 gives 7.9995, truncated
							// to 7, the cell at (0.75, 0.5); 15.999 keeps the index at 15 when the
							// fraction reaches 1.
							uint _add = ( uint )( 15.999f * life_parsec );

							if( ( p.unique & ( 1 << 16 ) ) == 0 ) {
								// left
								cur_uv_lb.x -= ( 1 - ms_uvs[ _add ].x ) - 0.25f;
								cur_uv_rt.x = cur_uv_lb.x - 0.25f;
							}
							else {
								cur_uv_lb.x += ms_uvs[ _add ].x;
								cur_uv_rt.x = cur_uv_lb.x + 0.25f;
							}

							if( ( p.unique & ( 1 << 17 ) ) == 0 ) {
								// up
								cur_uv_lb.y -= ( 1 - ms_uvs[ _add ].y ) - 0.25f;
								cur_uv_rt.y = cur_uv_lb.y - 0.25f;
							}
							else {
								cur_uv_lb.y += ms_uvs[ _add ].y;
								cur_uv_rt.y = cur_uv_lb.y + 0.25f;
							}

							// 座標
							if( has_trs ) {
								pos.x = p.pos.x * scale.x;
								pos.y = p.pos.y * scale.y;
								pos.z = p.pos.z * scale.z;
							}
							else {
								pos = p.pos;
							}

							// The offset is turned by the rotation stored at emission and then
							// placed at the emission point.
							p.init_rot.GetRotate( out pos, ref pos );

							pos.x += p.init_pos.x;
							pos.y += p.init_pos.y;
							pos.z += p.init_pos.z;

							{
								// Adds a rise that grows with frame*(frame+1)/2, e.g. frame 10
								// lifts 55 * 0.002 = 0.11.
								float x = ( float )p.frame;
								float y = x * 0.5f * ( x + 1 );
								pos.y += y * 0.002f;
							}

							// 解析処理 (奇跡の計算)
							if( p.prev_pos.x == float.MaxValue ) {
								p.prev_pos = pos;
								if( --count == 0 ) break; // 計算を抜ける
							}
							else {
								// 移行距離の計算
								Vector3 d_pos;
								d_pos.x = pos.x - p.prev_pos.x;
								d_pos.y = pos.y - p.prev_pos.y;
								d_pos.z = pos.z - p.prev_pos.z;
								float d = d_pos.x * d_pos.x + d_pos.y * d_pos.y + d_pos.z * d_pos.z;
								// The direction is updated only after a move longer than 0.01
								// (squared 0.0001); shorter moves reuse the last direction, and
								// with none yet the particle is not drawn this pass.
								if( d > ( 0.0001f ) ) {
									d = 1 / Mathf.Sqrt( d );
									d_pos.x *= d;
									d_pos.y *= d;
									d_pos.z *= d;
									p.move_dir = d_pos;
									p.prev_pos = pos;
								}
								else {
									if( p.move_dir.x != float.MaxValue ) {
										d_pos = p.move_dir;
									}
									else {
										if( --count == 0 ) break; // 計算を抜ける
										continue;
									}
								}

								// ビルボードは 対象が見た時に真正面で見えるだけなので
								// 移動しているパーティクルのカメラの見え方を調整してない
								Vector3 billboard;

								if( d_pos.x == 0 && d_pos.y == 0 && d_pos.z == 0 ) { // ゼロは回転できない
									billboard = _cam_right;
								}
								else {
									Vector3 v0;
									v0.x = _cam_pos.x - pos.x;
									v0.y = _cam_pos.y - pos.y;
									v0.z = _cam_pos.z - pos.z;
									// The cross product of the motion direction and the vector to
									// the camera gives a width axis perpendicular to both, so the
									// quad stretches along its motion while turned toward the
									// camera.
									billboard.x = d_pos.y * v0.z - v0.y * d_pos.z; // 用途特化外積
									billboard.y = d_pos.z * v0.x - v0.z * d_pos.x; // 用途特化外積
									billboard.z = d_pos.x * v0.y - v0.x * d_pos.y; // 用途特化外積
									billboard.Normalize( ); // CameraRightにぼう
								}

								// Width follows the life-scaled x size and length along the motion
								// follows scale_y, both multiplied by the transform scale.
								float sx = v_scl.x * scale.x;
								float sy = v_scl.y * scale.y;
								billboard.x *= sx;
								billboard.y *= sx;
								billboard.z *= sx;

								d_pos.x *= sy;
								d_pos.y *= sy;
								d_pos.z *= sy;

								// 平行移動
								pos.x -= trans.x;
								pos.y -= trans.y;
								pos.z -= trans.z;

								// branch free を使いたいけど... for と if が入る
								// 表裏で頂点数を変えて GetMesh の可能性
								SetVtxPos( offset, ref pos, ref billboard, ref d_pos ); // vertex

								rymFXParticle2Base.SetVtxUV( _uvs, offset, ref cur_uv_lb, ref cur_uv_rt );
								rymFXParticle2Base.SetVtxColor( _colors, offset, ref col );

								// 走り終わりチェック
								if( --count == 0 ) break;
							}
						}
					}
				}
			}
		}
	}
}
