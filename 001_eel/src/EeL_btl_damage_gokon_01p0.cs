/*
 * Spawns at most three camera-facing fragment quads at random points on a sphere of radius 1.5
 * around the emitter, each driving its own child objects. UpdateMesh emits one fragment every 20
 * frames while the plug is enabled, counting them in m_emit_count. UpdateParticle ages each
 * fragment over a fixed 60-frame life and sets its size, random tint and fading alpha. It writes
 * the fragment's quad and passes the same state to its children. On the pass where a fragment
 * reaches 60 frames, it feeds its children once more, clears its quad, frees its children and
 * releases the slot by setting frame to float.MaxValue.
 */
using UnityEngine;

using rhyme;

/* rymScript */
namespace eel {
	// ゴコンの破片
	internal class EeL_btl_damage_gokon_01p0 : rymFXParticle2Base {

		Block[] m_blocks = new Block[ 1 ];

		//----------------------------------------
		// インスタンスの生成
		public EeL_btl_damage_gokon_01p0( object[] child_objects ) : base( 0 ) {

			// 子オブジェクト取得
			P2ChildObject_Script_InitChildSamples( child_objects );
			P2ChildObject_Script_InitChildSamples( this );
		}

		//----------------------------------------

		// 各ポリゴンの変数
		class Ptcl {
			/// <summary>
			/// Fixed offset from init_pos, set once at emission and never moved afterwards.
			/// </summary>
			public Vector3 pos;
			public Vector3 init_pos;

			/// <summary>
			/// w0, w1 and w2 scale red, green and blue per fragment, each drawn as 1 - GetFloat(1).
			/// </summary>
			public float w0;
			public float w1;
			public float w2;

			public float frame = float.MaxValue; // 現在のframe
			/// <summary>
			/// Child objects owned by this fragment, fed on each pass and freed when it expires.
			/// </summary>
			public rymFXObjectBase[] child_objects = new rymFXObjectBase[ 1 ];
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

		//----------------------------------------
		public override void Init( ) {
			m_max_ptcl_num = 3;

			Vector2[] uvs = {
				new Vector2( 0, 0 ),
				new Vector2( 1, 0 ),
				new Vector2( 0, 1 ),
				new Vector2( 1, 1 ),
			};

			// These full-texture UVs stay fixed, since Update never copies m_uvs again, so every
			// quad shows the whole texture.
			InitMesh( 16, new Color( 1, 1, 1, 1 ) * m_plug.real_color, uvs );

			// ブロック初期化
			for( int i = 0; i < 1; i++ ) {
				// Block i starts at vertex i*64.
				m_blocks[ i ] = new Block( i << 6 );
			}

			// 子オブジェクト
			InitSamples( );
		}

		//----------------------------------------
		public override void Update( Camera camera, float elapsed_frame ) {
			UpdateSamples( );
			UpdateMesh( elapsed_frame, m_fx.GetCurFrame( ), true );
			// Only vertices are copied back each frame; the UVs stay as set in Init.
			m_mesh.vertices = m_verts;
		}
		void UpdateMesh( float elapsed_frame, float cur_frame, bool enable_skip ) {
			float spd = cur_frame - m_plug.start;
			bool enable = m_plug.IsEnable( cur_frame );
			if( enable && CanEmit( ) ) {
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= 0 ) {
					Vector3 pos = m_plug.transform.position;

					// Each emission pushes the next one 20 frames later; emissions more than 60
					// frames late, or past the third, are dropped.
					for( ; m_emit_frame <= 0; m_emit_frame += ( 20 ) ) {
						float cur_emit_frame = spd;
						float cur_frame_percent = ( float )cur_emit_frame / m_plug.frame_num;

						float emit_frame = -m_emit_frame;

						if( emit_frame <= 60 && m_emit_count < 3 ) {
							m_emit_count++;

							Ptcl p = null;
							int find_x = m_find_x;
							int find_y = m_find_y;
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
							if( p == null ) {
								continue; // for emit
							}

							// Negative by the backlog, so the first UpdateParticle pass ages the
							// fragment by that amount.
							p.frame = -emit_frame; // < 現在のフレーム
							p.init_pos = pos; // < 初期配置座標

							float rs, rc;
							rymSinCos.Get( m_rand.GetFloat( rymMath.TAU ), out rs, out rc );

							// Polar angle from a signed random value through a square root:
							// non-negative values give 0..HALF_PI and negative ones HALF_PI..PI,
							// and with the random azimuth this places the fragment on a sphere of
							// radius 1.5.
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
							p.pos.x = ( 1.5f ) * rs * zs;
							p.pos.y = ( 1.5f ) * rc * zs;
							p.pos.z = ( 1.5f ) * zc;

							// 色を固定的に変更する
							p.w0 = 1 - m_rand.GetFloat( 1 );
							p.w1 = 1 - m_rand.GetFloat( 1 );
							p.w2 = 1 - m_rand.GetFloat( 1 );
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
			bool has_trs = GetTRS( out trans, out rot, out scale, out m, out pos, out vx, out vy );

			bool is_playing = ( elapsed_frame > 0 );

			// child_info carries the shared 60-frame life and z scale; its x and y scale,
			// position, rotation and colour are overwritten per fragment before each child call.
			P2ChildObject_Script_ChildProcInfo child_info = new P2ChildObject_Script_ChildProcInfo( elapsed_frame, m_child_samples );
			child_info.life = 60;
			child_info.scale.z = 1 * scale.z;

			P2ChildObject_Script_Proc( m_child_objs, elapsed_frame );

			Color real_color = m_plug.real_color;
			Color col = new Color( );
			m_update_color = true;

			// ccx and ccy are the camera's axes, used as the quad's sides so every fragment faces
			// the camera.
			Quaternion rot_cam = _cam_rot * new Quaternion( 0, 0, 0, 1 );
			Vector3 ccx, ccy;
			Rot2Vec( out ccx, out ccy, ref rot_cam );

			Vector3 v_scl = new Vector3( 1, 1, 1 );
			Vector2[] _uvs = m_uvs;
			Color[] _colors = m_colors;
			foreach( Block block in m_blocks ) {
				if( block == null ) break; // 最後まで見たかチェック

				if( block.use_count > 0 ) { // 誰かが使っているので処理実行
					int count = block.use_count;
					for( int j = 15; j >= 0; j-- ) { // 逆に進む
						Ptcl p = block.ptcls[ j ];
						if( p.frame != float.MaxValue ) { // 存在チェック

							int offset = block.idx_top + ( j << 2 ); // 雰囲気で使いことに気をつけて (次のパーティクル位置)

							float _time;
							float life_parsec;
							bool isLive;
							if( is_playing ) {
								float dt;
								if( p.frame >= 0 ) {
									dt = elapsed_frame;
									p.frame += elapsed_frame;
								}
								else { // -
									dt = -p.frame;
									p.frame = dt;
								}
								// At 60 frames the step is cut back to end exactly at 60, the life
								// fraction is pinned to 1 and isLive goes false, making this the
								// fragment's last pass.
								if( p.frame > ( 60 ) ) {
									dt -= ( p.frame - ( 60 ) );
									p.frame = ( 60 ); // パーティクルを止める
									isLive = false;
									_time = ( 60 );
									life_parsec = 1;
								}
								else {
									isLive = true;
									// expire
									_time = ( float )p.frame;
									// 0.016667 is about 1/60, so frame 30 gives a life fraction of
									// about 0.5.
									life_parsec = _time * 0.016667f;
								}
							}
							else {
								isLive = true;
								_time = ( float )p.frame;
								life_parsec = _time * 0.016667f;
							}

							// parsec main
							Vector3 ch = ccx;
							Vector3 cv = ccy;

							// 大きさ
							{
								float anx;
								float any;
								float _life_parsec;
								// 最初
								_life_parsec = life_parsec;
								// Over the first 20% of life the size eases out from 4 down to 1,
								// e.g. at 0.1 the eased value is 0.75 and the size 4 - 2.25 =
								// 1.75; after that it eases from 1 up to 2, e.g. 1.75 at 0.6.
								if( _life_parsec < 0.2f ) {
									_life_parsec *= 5;
									_life_parsec = -_life_parsec * ( _life_parsec - 2 );
									anx = 4 + ( -3 ) * _life_parsec;
									any = 4 + ( -3 ) * _life_parsec;
								}
								else {
									_life_parsec = ( _life_parsec - 0.2f ) * 1.25f;
									_life_parsec = -_life_parsec * ( _life_parsec - 2 );
									anx = 1 + _life_parsec;
									any = 1 + _life_parsec;
								}

								v_scl.x = anx;
								v_scl.y = any;

								child_info.scale.x = anx * scale.x;
								child_info.scale.y = any * scale.y;
							}

							{
								float unique = p.w0;
								float unique2 = p.w1;
								float unique3 = p.w2;
								col.r = real_color.r * unique;
								col.g = real_color.g * unique2;
								col.b = real_color.b * unique3;
							}

							// 透明度
							{
								float anim_mul = life_parsec;
								float alpha;

								// Alpha eases in from 1 to about 0.503 over the first quarter and
								// then to 0; at 0.625 the rescaled value is 0.5, squared 0.25,
								// giving 0.502935 * 0.75, about 0.377.
								if( anim_mul < 0.25f ) {
									anim_mul *= 4;
									anim_mul *= anim_mul; // easeIn
									alpha = 1 + ( -0.497065f ) * anim_mul; // 176 → 88
								}
								else {
									anim_mul = ( anim_mul - 0.25f ) * 1.333333f;
									anim_mul *= anim_mul; // easeIn

									alpha = 0.502935f + ( -0.502935f ) * anim_mul; // 88 → 0
								}
								col.a = real_color.a * alpha;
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

							// 親の座標を適応して回転
							m.GetRotate( out pos, ref pos );

							// パーティクル生成位置を適応する
							pos.x += p.init_pos.x;
							pos.y += p.init_pos.y;
							pos.z += p.init_pos.z;

							// 引数送り
							child_info.pos = pos;

							// 以下微妙に.... 頂点計算で使ってる
							pos.x -= trans.x;
							pos.y -= trans.y;
							pos.z -= trans.z;

							// 解析処理 (奇跡の計算)
							// branch free を使いたいけど... for と if が入る
							// 表裏で頂点数を変えて GetMesh の可能性
							v_scl.x *= scale.x;
							v_scl.y *= scale.y;

							ch.x *= v_scl.x;
							ch.y *= v_scl.x;
							ch.z *= v_scl.x;

							cv.x *= v_scl.y;
							cv.y *= v_scl.y;
							cv.z *= v_scl.y;

							// branch free を使いたいけど... for と if が入る
							// 表裏で頂点数を変えて GetMesh の可能性
							if( isLive ) {
								SetVtxPos( offset, ref pos, ref ch, ref cv ); // vertex
								rymFXParticle2Base.SetVtxColor( _colors, offset, ref col ); // color
							}

							// Child
							child_info.rot = rot_cam;
							child_info.color = col;
							rymFXParticle2Base.P2ChildObject_Script_Proc( ref child_info, p.child_objects, life_parsec );

							// 走り終わりチェック
							if( !isLive ) {
								ClearVtx( offset );
								FreeChild( p.child_objects );
								p.frame = float.MaxValue; // 生存切れ
								block.use_count--; // 誰かの使用数を減らす
								m_active_num--;
							}
							if( --count == 0 ) break;
						}
					}
				}
			}
		}

		public override void Draw( Camera camera ) {
			// Samples are drawn after the base mesh.
			base.Draw( camera );

			// 子オブジェクト
			DrawSamples( );
		}
	}
}
