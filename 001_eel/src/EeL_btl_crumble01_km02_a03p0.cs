/*
 * Runs a pooled billboard particle effect. Each Update calls EmitParticles, which spawns batches
 * of three particles every two frames while the plugin is enabled and CanEmit allows it. It then
 * calls UpdateParticles, which ages every live particle and writes its quad into the shared
 * vertex, UV and colour arrays, and Update passes the vertices and UVs to the mesh. Particles live
 * in three Blocks of sixteen slots, and a slot is free while its frame is float.MaxValue. Emission
 * and update share the search cursor m_find_x/m_find_y and the counters m_active_num and
 * Block.use_count, so these must change together.
 */
namespace eel
{
	internal class EeL_btl_crumble01_km02_a03p0 : rhyme.rymFXParticle2Base
	{
		/// <summary>
		/// Holds one particle's state. frame is float.MaxValue for a free slot; just after emission
		/// it is negative, holding the frames the particle must catch up. life is the age in frames
		/// at which the particle is removed.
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
		} // class

		/// <summary>
		/// Sixteen particle slots. Slot n uses the four vertices starting at idx_top + n*4, and
		/// use_count (occupied slots) lets UpdateParticles skip empty blocks and stop early.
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
		/// Three blocks give 48 slots, the same count passed to InitMesh.
		/// </summary>
		private Block[] m_blocks = new Block[ 3 ];

		// ------------------------------------------------------------
		// constructor
		// ------------------------------------------------------------
		public EeL_btl_crumble01_km02_a03p0() : base( 0 )
		{
			// 空
		} // constructor()

		// ------------------------------------------------------------
		// initialize
		// ------------------------------------------------------------
		public override void Init()
		{
			m_max_ptcl_num = 45U;
			UnityEngine.Vector2[] base_uvs = {
				new UnityEngine.Vector2( 0, 0 ),
				new UnityEngine.Vector2( 0, 0 ),
				new UnityEngine.Vector2( 0, 0 ),
				new UnityEngine.Vector2( 0, 0 ),
			};
			// The base colour is the fixed tint times the plugin colour; UpdateParticles writes
			// every live quad's UVs each frame, replacing these zero UVs.
			InitMesh( 48, new UnityEngine.Color( 0.502935f, 0.502935f, 0.491194f, 1.000000f ) * m_plug.real_color, base_uvs );

			// パーティクルの初期化
			for ( int tmp=0; tmp<3; tmp++ ) {
				// Block n starts at vertex 64*n, 16 slots of 4 vertices each, so block 2 covers
				// vertices 128 to 191 and blocks never overlap.
				m_blocks[ tmp ] = new Block( tmp * 64 );
			} // for

			return;
		} // Init()

		// ------------------------------------------------------------
		// update
		// ------------------------------------------------------------
		public override void Update( UnityEngine.Camera camera, float elapsed_frame )
		{
			// Emission comes first because the update pass inside EmitParticles is what places
			// freshly spawned particles.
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
				// 0.5 with elapsed_frame 3 it drops to -2.5 and emits with p = 2.5; it rises to
				// -0.5 and emits with p = 0.5; it then stops at 1.5.
				m_emit_frame -= elapsed_frame;
				if ( m_emit_frame <= 0.0f ) {
					UnityEngine.Vector3 trans = m_plug.transform.position;
					while ( m_emit_frame <= 0.0f ) {
						float _current_frame = local_frame;
						float _frame1 = _current_frame / m_plug.frame_num;

						int num = 3;
						// p is how many frames ago this batch was due, and it becomes each new
						// particle's catch-up age.
						float p = -m_emit_frame;
						for ( ; num > 0; --num ) {
							// Life is 45 ± 15 frames. A particle whose catch-up age already
							// exceeds it would be dead on arrival, so it is not spawned.
							float tmp0 = 45.000000f + m_rand.GetFloatSymmetry( 15.000000f );
							if ( p <= tmp0 ) {
								Ptcl ptcl = null;
								int find_x = m_find_x;
								int find_y = m_find_y;

								// The scan starts at the saved cursor and checks at most 48 slots,
								// wrapping from block 2 to block 0. If every slot is busy, ptcl
								// stays null and this particle is dropped.
								int cnt = 48;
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
									// This is also reached after a hit, because the break leaves
									// only the inner loop. find_x resets and find_y advances
									// before cnt = 0 ends the outer loop.
									find_x = 0;
									if ( ++ find_y >= 3 ) {
										find_y = 0;
									} // if
								} // while
								// This overwrites the cursor stored at the hit, so the next search
								// starts at slot 0 of the block after the one just used.
								m_find_x = find_x;
								m_find_y = find_y;

								if ( ptcl != null ) {
									ptcl.life = tmp0;
									// A negative frame marks the particle as new; its first update
									// sets frame to p and moves it by p frames.
									ptcl.frame = -p;

									ptcl.init_pos = trans;
									float _sin;
									float _cos;
									rhyme.rymSinCos.Get(
										m_rand.GetFloat( 3.141593f ),
										out _sin,
										out _cos 
									);
									// The square root of a uniform radius spreads points evenly
									// over the area instead of bunching them at the centre; x
									// spans 0.1 and y spans 0.75.
									float tmp6 = rhyme.rymUtil.FastSqrt( m_rand.GetFloat() );
									ptcl.pos.x = 0.100000f * tmp6 * _sin;
									ptcl.pos.y = 0.750000f * tmp6 * _cos;
									// The radius is mapped to 0..π/2, so cos falls from 1 at the
									// centre to 0 at the rim and z depth shrinks from ±2.5 to 0.
									tmp6 *= 1.570796f;
									rhyme.rymSinCos.Get(
										tmp6,
										out _sin,
										out _cos  
									);
									// Keeps the sign of a symmetric random t but uses 1 - t² as
									// its size: t = 0.5 gives 0.75 and t = -0.5 gives -0.75.
									tmp6 = m_rand.GetFloatSymmetry();
									if ( tmp6 >= 0.0f ) {
										tmp6 = 1.000000f - tmp6 * tmp6;
									} else {
										tmp6 = -1.000000f + tmp6 * tmp6;
									} // if
									ptcl.pos.z = 2.500000f * tmp6 * rhyme.rymUtil.FastSqrt( _cos );

									{
										// The Z roll is π/2 ± 3π/2, so it ranges from -π to 2π
										// radians.
										float tmp7 = 1.570796f + m_rand.GetFloatSymmetry( 4.712389f );
										rhyme.rymUtil.QuaternionZXY( out ptcl.rot, tmp7, 0.000000f, 0.000000f );
									}

									// Particles fly outward along their spawn offset, jittered by
									// up to ±0.523599 rad about each axis; Unity's Normalize
									// leaves a zero offset at zero.
									ptcl.speed = ptcl.pos;
									ptcl.speed.Normalize();
									rhyme.rymUtil.RotateZXY(
										ref ptcl.speed,
										m_rand.GetFloatSymmetry( 0.523599f ),
										m_rand.GetFloatSymmetry( 0.523599f ),
										m_rand.GetFloatSymmetry( 0.523599f ) 
									);

									// One shared b keeps the quad square, with both scales in 0.75
									// to 1.25.
									float b = m_rand.GetFloatSymmetry( 0.25f );
									ptcl.scale_x = 1.000000f + b;
									ptcl.scale_y = 1.000000f + b;

									// Bits 16 and 17 of this value later choose the horizontal and
									// vertical UV flips.
									ptcl.unique = m_rand.GetUIntMax();
								} // if
							} // if
						} // for

						m_emit_frame += 2.000000f;
					} // while
				} // if
			} // if

			// Runs on every call, even with emission off, so existing particles keep ageing and
			// expire.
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

			// GetTRS supplies the emitter translation pos0, the scale and the rotation rot1;
			// transform_flag decides whether particle offsets are scaled.
			bool transform_flag = GetTRS(
				out pos0,
				out rot0,
				out scale,
				out rot1,
				out pos1,
				out bb0,
				out bb1 
			);

			// With elapsed_frame at or below zero, particles neither age nor move, but their quads
			// are still rewritten.
			bool is_update = elapsed_frame > 0.0f;

			UnityEngine.Vector2 uv_min = new UnityEngine.Vector2( 0, 0 );
			UnityEngine.Vector2 uv_max = new UnityEngine.Vector2( 1, 1 );
			UnityEngine.Vector2 uv0;
			uv0 = new UnityEngine.Vector2();
			UnityEngine.Vector2 uv1;
			uv1 = new UnityEngine.Vector2();
			UnityEngine.Color base_col = m_plug.real_color;
			UnityEngine.Color c;
			c = new UnityEngine.Color();

			// Setting m_update_color makes update_col true, so each quad gets the full colour
			// including its animated alpha.
			m_update_color = true;
			c.r = base_col.r * 0.502935f;
			c.g = base_col.g * 0.502935f;
			c.b = base_col.b * 0.491194f;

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
				// Walks from slot 15 down; the local use_count falls for each live particle
				// handled, so the loop ends at the block's last live one.
				for ( int tmp=15; tmp>=0; -- tmp ) {
					Ptcl _ptcl = _block.ptcls[ tmp ];
					if ( _ptcl.frame == float.MaxValue ) {
						continue;
					}
					// For example, block 1 (idx_top 64) slot 3 gives vertex 76.
					int idx = _block.idx_top + (tmp << 2);

					float time;
					float a;

					if ( is_update ) {
						float _etime;
						if ( _ptcl.frame >= 0.0f ) {
							_etime = elapsed_frame;
							_ptcl.frame += _etime;
						} else {
							// A new particle held -p, so its first step covers p frames rather
							// than elapsed_frame.
							_etime = -_ptcl.frame;
							_ptcl.frame = _etime;
						} // if

						// Expiry clears the quad, restores the free marker and keeps both counters
						// in step so the emitter can reuse the slot.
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

						float tmp06;
						float tmp0B = a;
						// a(2 - a) eases out, so tmp06 = 0.04(1 - a)²: 0.04 at birth, 0.01 at a =
						// 0.5 and 0 at death.
						tmp0B = -tmp0B * (tmp0B - 2.000000f);
						tmp06 = 0.040000f + -0.040000f * tmp0B;

						_etime *= tmp06;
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

						float tmp00;
						float tmp01;
						{
							float tmp02 = a;
							// Size falls linearly from 1 to 0.5 over the first tenth of life, then
							// returns to 1 (1.111111 ≈ 1/0.9); for example, a = 0.55 gives 0.75.
							if ( tmp02 < 0.100000f ) {
								tmp02 *= 10.000000f;
								tmp00 = 1.000000f + -0.500000f * tmp02;
								tmp01 = 1.000000f + -0.500000f * tmp02;
							} else {
								tmp02 = (tmp02 - 0.100000f) * 1.111111f;
								tmp00 = 0.500000f + 0.500000f * tmp02;
								tmp01 = 0.500000f + 0.500000f * tmp02;
							} // if
						}

						// サイズ
						scale2.x = _ptcl.scale_x * tmp00;
						scale2.y = _ptcl.scale_y * tmp01;

						float tmp0F;
						{
							float tmp10 = a;
							// Alpha rises from 0 to 1 over the first fifth of life, then falls to
							// 0 (1.25 = 1/0.8); for example, a = 0.6 gives 0.5.
							if ( tmp10 < 0.200000f ) {
								tmp10 *= 5.000000f;
								tmp0F = tmp10;
							} else {
								tmp10 = (tmp10 - 0.200000f) * 1.250000f;
								tmp0F = 1.000000f - tmp10;
							} // if
						}

						// 透明度
						c.a = base_col.a * tmp0F;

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
						// pos0 is added here and subtracted again below with nothing in between,
						// so SetVtxPos gets the rotated offset only.
						rot1.GetRotate( out pos1, ref pos1 );
						pos1.x += pos0.x;
						pos1.y += pos0.y;
						pos1.z += pos0.z;

						// ローカルトランスフォーム2
						base.Rot2VecBB( out bb0, out bb1, ref rot0 ); // 回転させて記録
						pos1.x -= pos0.x;
						pos1.y -= pos0.y;
						pos1.z -= pos0.z;
						// The quad's edge vectors from the roll are stretched by the animated size
						// times the emitter scale.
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
						} else {
							SetVtxAlpha( cols, idx, ref c );
						} // if
					}
					// Once every live particle in the block has been handled, the lower slots left
					// are all free.
					if ( --use_count == 0 ) {
						break;
					} // if
				} // for
			} // foreach

			return;
		} // UpdateParticles()

	} // class
} // namespace
