/*
 * Runs a pooled particle effect of flat quads. Each Update calls EmitParticles, which spawns six
 * particles per two-frame interval while the plugin is enabled and CanEmit allows it. Each
 * particle takes a drift and a fall vector from the emitter's rotation and scale at spawn time.
 * UpdateParticles then ages every live particle, moves it and writes its quad into the shared
 * vertex, UV and colour arrays, and Update hands vertices and UVs to the mesh. Six Blocks of
 * sixteen slots hold the particles, and a slot is free while its frame is float.MaxValue. The
 * cursor m_find_x/m_find_y, m_active_num and each Block.use_count are shared between emission and
 * update.
 */
namespace eel
{
	internal class EeL_btl_crumble01_km02_a03p1 : rhyme.rymFXParticle2Base
	{
		/// <summary>
		/// Holds one particle's state. frame is float.MaxValue when the slot is free and negative
		/// right after emission; fv0 is a per-frame drift and fv1 a per-frame fall step, both fixed
		/// at spawn.
		/// </summary>
		class Ptcl
		{
			public UnityEngine.Vector3	pos = new UnityEngine.Vector3();
			public UnityEngine.Vector3	init_pos = new UnityEngine.Vector3();
			public float			frame = float.MaxValue;
			public float			life;
			public UnityEngine.Vector3	speed = new UnityEngine.Vector3();
			public UnityEngine.Quaternion	rot = new UnityEngine.Quaternion();
			public float			scale_x;
			public float			scale_y;
			public uint			unique;
			public UnityEngine.Vector3	fv0 = new UnityEngine.Vector3();
			public UnityEngine.Vector3	fv1 = new UnityEngine.Vector3();
		} // class

		/// <summary>
		/// Sixteen slots; slot n uses the four vertices from idx_top + n*4, and use_count (live
		/// slots) lets UpdateParticles skip empty blocks and stop early.
		/// </summary>
		class Block
		{
			public int  use_count;
			public int  idx_top;
			public Ptcl[] ptcls = new Ptcl[ 16 ];

			public Block( int idx )
			{
				idx_top = idx;
				for ( int tmp=0; tmp<16; tmp++ ) {
					ptcls[ tmp ] = new Ptcl();
				} // for
			} // constructor
		} // class

		/// <summary>
		/// Six blocks give 96 slots, the count passed to InitMesh.
		/// </summary>
		private Block[] m_blocks = new Block[ 6 ];

		// ------------------------------------------------------------
		// constructor
		// ------------------------------------------------------------
		public EeL_btl_crumble01_km02_a03p1() : base( 1 )
		{
			// 空
		} // constructor()

		// ------------------------------------------------------------
		// initialize
		// ------------------------------------------------------------
		public override void Init()
		{
			m_max_ptcl_num = 90U;
			UnityEngine.Vector2[] base_uvs = {
				new UnityEngine.Vector2( 0, 0 ),
				new UnityEngine.Vector2( 0, 0 ),
				new UnityEngine.Vector2( 0, 0 ),
				new UnityEngine.Vector2( 0, 0 ),
			};
			// The tint times the plugin colour forms the base colour; live quads get their UVs
			// rewritten each frame.
			InitMesh( 96, new UnityEngine.Color( 0.502935f, 0.502935f, 0.502935f, 1.000000f ) * m_plug.real_color, base_uvs );

			// パーティクルの初期化
			for ( int tmp=0; tmp<6; tmp++ ) {
				// Block n starts at vertex 64*n, so block 5 covers vertices 320 to 383.
				m_blocks[ tmp ] = new Block( tmp * 64 );
			} // for

			return;
		} // Init()

		// ------------------------------------------------------------
		// update
		// ------------------------------------------------------------
		public override void Update( UnityEngine.Camera camera, float elapsed_frame )
		{
			// Emission runs first so that the update pass places freshly spawned particles in the
			// same call.
			EmitParticles( elapsed_frame, m_fx.GetCurFrame(), true );

			m_mesh.vertices = m_verts;
			m_mesh.uv       = m_uvs;
		} // Update()

		// ------------------------------------------------------------
		void EmitParticles( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			float local_frame = cur_frame - m_plug.start;
			bool act = m_plug.IsEnable( cur_frame );


			if ( act && CanEmit() ) {
				// m_emit_frame counts down by elapsed frames and each batch adds 2. Example: at
				// 0.5 with elapsed_frame 3 it becomes -2.5 and emits with p = 2.5, then -0.5 and
				// emits with p = 0.5, then stops at 1.5.
				m_emit_frame -= elapsed_frame;
				if ( m_emit_frame <= 0.0f ) {
					// emit
					UnityEngine.Vector3 trans = m_plug.transform.position;
					{
						UnityEngine.Quaternion tr_qt = m_plug.transform.rotation;
						rhyme.rymMatrix3x3 tr_mtx = new rhyme.rymMatrix3x3();
						tr_mtx.FromQuaternion( ref tr_qt );
						UnityEngine.Vector3 lscale = m_plug.transform.lossyScale;
						// A scale within 0.000001 of 1 on all axes is marked with float.MaxValue
						// in lscale.x, so the per-particle scaling below is skipped.
						if ( (UnityEngine.Mathf.Abs(1.000000f - lscale.x) < 0.000001f)
						 &&  (UnityEngine.Mathf.Abs(1.000000f - lscale.y) < 0.000001f)
						 &&  (UnityEngine.Mathf.Abs(1.000000f - lscale.z) < 0.000001f)
						) {
							lscale.x = float.MaxValue;
						} // if
						while ( m_emit_frame <= 0.0f ) {
							float _current_frame = local_frame;
							float _frame1 = _current_frame / m_plug.frame_num;

							int num = 6; // Emit放出数が0になるまで

							// p is how many frames ago this batch was due, and it becomes each new
							// particle's catch-up age.
							float p = -m_emit_frame;
							for ( ; num > 0; --num ) {
								// Life is 45 ± 15 frames; a particle whose catch-up age exceeds
								// its life is not spawned.
								float tmp0 = 45.000000f + m_rand.GetFloatSymmetry( 15.000000f );
								if ( p <= tmp0 ) {
									Ptcl ptcl = null;
									int find_x = m_find_x;
									int find_y = m_find_y;

									// The scan starts at the saved cursor and checks at most 96
									// slots, wrapping from block 5 to block 0. If none is free,
									// ptcl stays null and the particle is dropped.
									int cnt = 96;
									while ( cnt > 0 ) {
										Block block = m_blocks[ find_y ];
										while ( find_x < 16 ) {
											if ( block.ptcls[ find_x ].frame == float.MaxValue ) {
												ptcl = block.ptcls[ find_x ];
												++ block.use_count;
												++ m_active_num;
												m_find_x = find_x + 1;
												m_find_y = find_y;
												cnt = 0;
												break;
											} else {
												++ find_x;
												-- cnt;
											} // if
										} // while
										// This is also reached after a hit, since the break leaves
										// only the inner loop.
										find_x = 0;
										if ( ++ find_y >= 6 ) {
											find_y = 0;
										} // if
									} // while
									// This overwrites the cursor set at the hit, so the next
									// search begins at slot 0 of the following block.
									m_find_x = find_x;
									m_find_y = find_y;

									if ( ptcl != null ) {
										// 位置、回転などを計算する
										ptcl.life = tmp0;
										// The negative frame marks the particle as new; its first
										// update sets frame to p and moves it by p frames.
										ptcl.frame = -p;

										ptcl.init_pos = trans;

										// Drift of 0.04 up and 0.04 along -z per frame, turned by
										// the emitter rotation at spawn, so later emitter rotation
										// leaves it unchanged.
										tr_mtx.GetRotate(
											out ptcl.fv0,
											0.000000f,
											0.040000f,
											-0.040000f 
										);
										if ( lscale.x != float.MaxValue ) {
											ptcl.fv0.x *= lscale.x;
											ptcl.fv0.y *= lscale.y;
											ptcl.fv0.z *= lscale.z;
										} // if
										// A fall step of 0.002 along -y, also in the spawn
										// orientation; UpdateParticles applies it with a
										// triangular-number weight.
										tr_mtx.GetRotate(
											out ptcl.fv1,
											0.000000f,
											-0.002000f,
											0.000000f 
										);
										if ( lscale.x != float.MaxValue ) {
											ptcl.fv1.x *= lscale.x;
											ptcl.fv1.y *= lscale.y;
											ptcl.fv1.z *= lscale.z;
										} // if

										// The spawn offset is a flat 5 by 1.6 rectangle in the XY
										// plane.
										ptcl.pos.x = m_rand.GetFloatSymmetry( 2.500000f );
										ptcl.pos.y = m_rand.GetFloatSymmetry( 0.800000f );
										ptcl.pos.z = 0.000000f;

										{
											// Random Z roll in ±2π radians.
											float tmp7 = m_rand.GetFloatSymmetry( 6.283185f ); // 3.141593f * 2
											rhyme.rymUtil.QuaternionZXY( out ptcl.rot, tmp7, 0.000000f, 0.000000f );
										}

										// Particles move out along their spawn offset, jittered by
										// up to ±0.523599 rad per axis; Unity's Normalize leaves a
										// zero offset at zero.
										ptcl.speed = ptcl.pos;
										ptcl.speed.Normalize();
										rhyme.rymUtil.RotateZXY(
											ref ptcl.speed,
											m_rand.GetFloatSymmetry( 0.523599f ),
											m_rand.GetFloatSymmetry( 0.523599f ),
											m_rand.GetFloatSymmetry( 0.523599f ) 
										);

										// Width and height are drawn separately, each in 0.075 to
										// 0.325, so quads are not square.
										float local_scale_x = 0.200000f + m_rand.GetFloatSymmetry( 0.125000f );
										float local_scale_y = 0.200000f + m_rand.GetFloatSymmetry( 0.125000f );
										ptcl.scale_x = local_scale_x;
										ptcl.scale_y = local_scale_y;

										// Bits 16 and 17 pick the horizontal and vertical UV
										// flips.
										ptcl.unique = m_rand.GetUIntMax();
									} // if
								} // if
							} // for

							m_emit_frame += 2.000000f;
						} // while
					}
				} // if
			} // if

			// Runs on every call, so particles keep ageing and expire even when emission stops.
			UpdateParticles( elapsed_frame );

			return;
		} // EmitParticles()

		// ------------------------------------------------------------
		void UpdateParticles( float elapsed_frame )
		{
			UnityEngine.Vector3 pos0;
			UnityEngine.Vector3 scale;
			UnityEngine.Quaternion rot0;
			rhyme.rymMatrix3x3 rot1;
			UnityEngine.Vector3 pos1;
			UnityEngine.Vector3 bb0;
			UnityEngine.Vector3 bb1;

			// GetTRS yields translation pos0, scale and rotation rot1; transform_flag decides
			// whether particle offsets are scaled.
			bool transform_flag = GetTRS(
				out pos0,
				out rot0,
				out scale,
				out rot1,
				out pos1,
				out bb0,
				out bb1 
			);

			// With elapsed_frame at or below zero, particles keep their age and offset but their
			// quads are still rewritten.
			bool is_update = elapsed_frame > 0.0f;

			UnityEngine.Vector2 uv_min = new UnityEngine.Vector2( 0, 0 );
			UnityEngine.Vector2 uv_max = new UnityEngine.Vector2( 1, 1 );
			UnityEngine.Vector2 uv0;
			uv0 = new UnityEngine.Vector2();
			UnityEngine.Vector2 uv1;
			uv1 = new UnityEngine.Vector2();
			UnityEngine.Color base_col = m_plug.real_color;
			// Alpha stays at the plugin's alpha for the whole life.
			UnityEngine.Color c = new UnityEngine.Color( base_col.r * 0.502935f, base_col.g * 0.502935f, base_col.b * 0.502935f, base_col.a );

			// Colours are written only when the plugin or m_update_color asks, so unchanged
			// colours are left in the array.
			bool update_col = m_plug.update_color || m_update_color;

			UnityEngine.Vector3 scale2 = new UnityEngine.Vector3( 1, 1, 1 );
			UnityEngine.Vector2[] uvs = m_uvs;
			UnityEngine.Color[] cols = m_colors;

			foreach ( Block _block in m_blocks ) {
				if ( _block == null ) {
					break;
				}
				if ( _block.use_count <= 0 ) {
					continue;
				}
				int use_count = _block.use_count;
				// Walks from slot 15 down; the local use_count ends the loop at the block's last
				// live particle.
				for ( int tmp=15; tmp>=0; -- tmp ) {
					Ptcl _ptcl = _block.ptcls[ tmp ];
					if ( _ptcl.frame == float.MaxValue ) {
						continue;
					}
					int idx = _block.idx_top + (tmp << 2);

					float time;
					float a;
					float local_size;

					if ( is_update ) {
						float _etime;
						if ( _ptcl.frame >= 0.0f ) {
							_etime = elapsed_frame;
							_ptcl.frame += _etime;
						} else {
							// A new particle held -p, so its first step covers p frames.
							_etime = -_ptcl.frame;
							_ptcl.frame = _etime;
						} // if

						// Expiry clears the quad, restores the free marker and decrements both
						// counters so the slot can be reused.
						if ( _ptcl.frame > _ptcl.life ) {
							base.ClearVtx( idx );
							_ptcl.frame = float.MaxValue;
							_block.use_count --;
							m_active_num --;
							use_count --;
							if ( use_count == 0 ) {
								break;
							}
							continue;
						} // if

						time = _ptcl.frame;
						a = time / _ptcl.life;

						// The spawn-offset motion moves at a constant 0.04 per frame.
						_etime *= 0.040000f;
						_ptcl.pos.x += _ptcl.speed.x * _etime;
						_ptcl.pos.y += _ptcl.speed.y * _etime;
						_ptcl.pos.z += _ptcl.speed.z * _etime;
					} else {
						time = _ptcl.frame;
						a = time / _ptcl.life;
					} // if

					{
						// 回転
						rot0 = _ptcl.rot;

						// サイズ

						local_size = a;
						// Size shrinks as 1 - 0.8a², from 1 at birth to 0.2 at death; for example,
						// a = 0.5 gives 0.8.
						local_size *= local_size;
						local_size = 1.000000f + -0.800000f * local_size;
						scale2.x = _ptcl.scale_x * local_size;
						scale2.y = _ptcl.scale_y * local_size;

						if ( (_ptcl.unique & 65536) == 0 ) {
							uv0.x = uv_max.x;
							uv1.x = uv_min.x;
						} else {
							uv0.x = uv_min.x;
							uv1.x = uv_max.x;
						} // if
						if ( (_ptcl.unique & 131072) == 0 ) {
							uv0.y = uv_max.y;
							uv1.y = uv_min.y;
						} else {
							uv0.y = uv_min.y;
							uv1.y = uv_max.y;
						} // if

						// ローカルトランスフォーム
						if ( transform_flag ) {
							pos1.x = _ptcl.pos.x * scale.x;
							pos1.y = _ptcl.pos.y * scale.y;
							pos1.z = _ptcl.pos.z * scale.z;
						} else {
							pos1 = _ptcl.pos;
						} // if
						// rot1 turns the scaled offset before the translation pos0 is added.
						rot1.GetRotate( out pos1, ref pos1 );
						pos1.x += pos0.x;
						pos1.y += pos0.y;
						pos1.z += pos0.z;

						// ワールド
						{
							// Drift grows linearly with age: after 10 frames, 10 × fv0.
							float _time0 = _ptcl.frame;
							pos1.x += _time0 * _ptcl.fv0.x;
							pos1.y += _time0 * _ptcl.fv0.y;
							pos1.z += _ptcl.frame * _ptcl.fv0.z;
						}
						{
							float _time1 = _ptcl.frame;
							// frame(frame + 1)/2 is the sum of 1..frame, a fall that speeds up by
							// fv1 each frame. After 10 frames that is 55 × fv1, so with identity
							// rotation and unit scale y becomes 0.4 - 0.11 = 0.29.
							float _ff0 = _time1 * 0.500000f * (_time1 + 1.000000f);
							pos1.x += _ff0 * _ptcl.fv1.x;
							pos1.y += _ff0 * _ptcl.fv1.y;
							pos1.z += _ff0 * _ptcl.fv1.z;
						}

						// ローカルトランスフォーム2
						base.Rot2VecBB( out bb0, out bb1, ref rot0 ); // 回転させて記録
						// Removing pos0 leaves the local offset plus drift and fall for SetVtxPos.
						pos1.x -= pos0.x;
						pos1.y -= pos0.y;
						pos1.z -= pos0.z;
						// The edge vectors from the roll are stretched by the animated size times
						// the emitter scale.
						float local_w = scale2.x * scale.x;
						float local_h = scale2.y * scale.y;
						bb0.x *= local_w;
						bb0.y *= local_w;
						bb0.z *= local_w;
						bb1.x *= local_h;
						bb1.y *= local_h;
						bb1.z *= local_h;

						// 座標設定
						base.SetVtxPos( idx, ref pos1, ref bb0, ref bb1 );

						// UV設定
						SetVtxUV( uvs, idx, ref uv0, ref uv1 );

						// カラー設定
						if ( update_col ) {
							SetVtxColor( cols, idx, ref c );
						} // if
					}
					// Once every live particle in the block has been handled, the lower slots are
					// all free.
					if ( --use_count == 0 ) {
						break;
					} // if
				} // for
			} // foreach

			return;
		} // UpdateParticles()

	} // class
} // namespace
