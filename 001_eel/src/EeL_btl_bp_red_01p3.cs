/*
 * Runs one particle part of an effect. While the plug is enabled and CanEmit allows, it spawns a
 * flat quad every 2 frames, ages each quad for 10 frames, and writes vertices, UVs and colors into
 * the mesh arrays of rhyme.rymFXParticle2Base. Update reads the effect's current frame, and
 * updateFunc first puts new particles into free slots of the block pool. updatePtcls then ages,
 * retires and redraws each live slot. A slot is free when its frame is float.MaxValue, and
 * use_count and m_active_num rise and fall together on every spawn and retirement.
 */
namespace eel
{
	class EeL_btl_bp_red_01p3 : rhyme.rymFXParticle2Base
	{
		/// <summary>
		/// Per-slot state. frame is the age in frames, float.MaxValue marks a free slot, and a
		/// negative value is a late spawn that has not been aged yet.
		/// </summary>
		class Ptcl
		{
			public UnityEngine.Vector3 pos;
			public UnityEngine.Vector3 init_pos;

			public float frame = float.MaxValue;

			public float scale_x;
			public float scale_y;

			/// <summary>
			/// Random bits drawn at spawn. Bit 0x20000 decides whether the quad's texture V range
			/// is flipped.
			/// </summary>
			public uint unique;
		}

		/// <summary>
		/// Group of 16 slots. Slot i owns the four vertices starting at idx_top + i*4.
		/// </summary>
		class Block
		{
			/// <summary>
			/// Count of occupied slots, which lets updatePtcls stop scanning after the last live
			/// one.
			/// </summary>
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];

			public Block(int idx)
			{
				idx_top = idx;

				for (int i = 0; i < 16; i++) {
					ptcls[i] = new Ptcl();
				}
			}
		}

		/// <summary>
		/// A single block, so the pool has 16 slots and the slot search always wraps back to block
		/// 0.
		/// </summary>
		Block[] m_blocks = new Block[1];

		public EeL_btl_bp_red_01p3() : base(3)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num = 5;	// 最大パーティクル数

			{
				UnityEngine.Vector2[] uv_tbl = new UnityEngine.Vector2[] {
					new UnityEngine.Vector2( 0.0f,	0.0f ),
					new UnityEngine.Vector2( 0.0f,	0.0f ),
					new UnityEngine.Vector2( 0.0f,	0.0f ),
					new UnityEngine.Vector2( 0.0f,	0.0f ),
				};
				SetTwoColors(
					new UnityEngine.Color( 1, 0, 0.252446f, 1 ),
					0.0f,
					2.0f
				);
				InitMesh(
					16,
					new UnityEngine.Color( 1, 0.252446f, 0.502935f, 1 ) * m_plug.real_color,
					uv_tbl
				);
			}

			for (int i = 0; i < m_blocks.Length; i++) {
				// Block i starts at vertex i*64, which is 16 slots of four vertices.
				m_blocks[i] = new Block( i * 64 );
			}
		}

		public override void Update( UnityEngine.Camera camera, float elapsed_frame )
		{
			float now_frame = m_fx.GetCurFrame();
			updateFunc( elapsed_frame, now_frame, true );
			m_mesh.vertices = m_verts;	// 全部の地点を更新したいのだから、これは必要
			// UVs are reassigned because each particle's V orientation is rewritten on every
			// update.
			m_mesh.uv = m_uvs;
		}

		void updateFunc(
			float elapsed_frame,
			float cur_frame,
			bool enable_skip = true
		)
		{
			float local_frame = cur_frame - m_plug.start;
			bool is_enable = m_plug.IsEnable( cur_frame );
			if (is_enable && CanEmit()) {
				// m_emit_frame counts down, and each loop pass spawns one particle and adds 2.
				// Example: from 0 with elapsed 5 it reaches -5, spawns particles 5, 3 and 1 frames
				// late, and ends at 1.
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0) {
					UnityEngine.Vector3 init_pos = m_plug.transform.position;
					// 2 f に一個のパーティクルを作る
					for (; m_emit_frame <= 0; m_emit_frame += 2) {
						// パーティクルを作る
						float local_frame2 = local_frame;
						float progress_ratio = local_frame2 / m_plug.frame_num;
						// late_frame is how far past its due time this spawn is. Anything over 10
						// would already be past its life, so it is skipped while the timer still
						// advances.
						float late_frame = -m_emit_frame;
						if ( late_frame > 10 ) {
							continue;
						}

						Ptcl ptcl = null;
						{
							// パーティクル配列を（粗く）確保
							int x = m_find_x;
							int y = m_find_y;
							// Scans from the saved cursor and wraps to the next block when x
							// reaches 16. i drops per slot checked, and a hit zeroes it to end the
							// scan.
							for (int i = 16; i > 0; ) {
								Block block = m_blocks[y];
								while (x < 16) {
									if ( block.ptcls[x].frame == float.MaxValue ) {
										ptcl = block.ptcls[x];
										block.use_count++;
										m_active_num++;
										m_find_x = x + 1;
										m_find_y = y;
										i = 0;
										break;
									}
									x++;
									i--;
								}
								x = 0;
								if (++y >= m_blocks.Length) {
									y = 0;
								}
							}
							// After a hit the code still falls through to x = 0 and the block
							// advance. The cursor stored here is therefore slot 0 of the following
							// block, which replaces the one set on the hit.
							m_find_x = x;
							m_find_y = y;
							// No free slot, so this spawn is dropped.
							if (ptcl == null) {
								continue;
							}
						}

						// Stored negative so the first aging pass sets the age to the lateness
						// instead of adding elapsed_frame. For example, -3 becomes 3 in this same
						// update.
						ptcl.frame = -late_frame;
						ptcl.init_pos = init_pos;
						ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
						// Full width near 150 and height near 20, each offset by
						// m_rand.GetFloatSymmetry; the age-based factors scale these.
						float w = (150 + m_rand.GetFloatSymmetry( 25 ));
						float h = 20 + m_rand.GetFloatSymmetry( 10 );
						ptcl.scale_x = w;
						ptcl.scale_y = h;

						ptcl.unique = m_rand.GetUIntMax();
					}
				}
			}

			// Runs every update, so live particles keep aging and retiring after emission stops.
			updatePtcls( elapsed_frame );
		}

		void updatePtcls( float elapsed_frame )
		{
			UnityEngine.Vector3 trs_pos, trs_scale1, trs_normal, trs_tangent, trs_binormal;
			UnityEngine.Quaternion trs_rot;
			rhyme.rymMatrix3x3 trs_rotate;
			// trs_scale1 scales positions and quad size and trs_rotate orients them; is_trs only
			// decides whether pos is scaled.
			bool is_trs = GetTRS(
				out trs_pos,
				out trs_rot,
				out trs_scale1,

				out trs_rotate,
				out trs_normal, out trs_tangent, out trs_binormal
			);
			// With zero or negative elapsed time, particles are redrawn at their current age
			// without aging or retiring.
			bool is_increment = elapsed_frame > 0;

			UnityEngine.Vector2 ORG_ST0 = new UnityEngine.Vector2( 0, 0 );
			UnityEngine.Vector2 ORG_ST1 = new UnityEngine.Vector2( 1, 1 );

			UnityEngine.Vector2 st0 = new UnityEngine.Vector2();
			UnityEngine.Vector2 st1 = new UnityEngine.Vector2();

			UnityEngine.Color orgColor = m_plug.real_color;
			UnityEngine.Color faceColor = new UnityEngine.Color();
			m_update_color = true;
			// Uses the same green and blue factors as the mesh color in Init; only alpha changes
			// per particle.
			faceColor.r = orgColor.r;
			faceColor.g = orgColor.g * 0.252446f;
			faceColor.b = orgColor.b * 0.502935f;

			bool _enableColorUpdate = m_plug.update_color || m_update_color;

			UnityEngine.Vector3 dir_x = new UnityEngine.Vector3( 1, 0, 0 );
			UnityEngine.Vector3 dir_y = new UnityEngine.Vector3( 0, 1, 0 );
			UnityEngine.Vector3 scale = new UnityEngine.Vector3( 1,1,1 );

			// uv の配列
				UnityEngine.Vector2[] _uvs = m_uvs;
			// 色の配列
				UnityEngine.Color[] _colors = m_colors;

			//
			// ブロック処理
			//
			foreach (Block b in m_blocks) {
				if (b == null) {
					break;
				}
				if (b.use_count > 0) {
					int live_ptcl_count = b.use_count;

					// live_ptcl_count starts at use_count and the loop breaks when it reaches
					// zero, so trailing free slots are skipped.
					for (int i = 15; i >= 0; i--) {
						Ptcl p = b.ptcls[i];
						if (p.frame != float.MaxValue) {	// 死んでたら無視
							// パーティクルのインデックスから頂点の開始地点を計算
							int top_v = b.idx_top + (i << 2);

							float active_ratio;
							float f;
							if (is_increment) {
								// A non-negative age grows by elapsed_frame, while a late spawn
								// jumps straight to its lateness.
								if (p.frame >= 0) {
									f = elapsed_frame;
									p.frame += f;
								} else {
									f = -p.frame;
									p.frame = f;
								}
								// Past 10 frames the slot is freed: vertices are cleared, frame
								// goes back to float.MaxValue and both counters drop.
								if (p.frame > 10 ) {
									ClearVtx( top_v );
									p.frame = float.MaxValue;
									b.use_count--;
									m_active_num--;
									if (--live_ptcl_count == 0) {
										break;
									}
									continue;
								}

								f = p.frame;
								active_ratio = f * (1.0f / 10f);
							} else {
								f = p.frame;
								active_ratio = f * (1.0f / 10f);
							}

							// active_ratio は、当該パーティクルにとっての frame / lifeframe の割合

							UnityEngine.Vector3 pos;

							// The axes are reset for each particle because Rot2Vec and the size
							// multiplies below change them in place.
							dir_x.x = 1;
							dir_x.y = 0;
							dir_x.z = 0;
							dir_y.x = 0;
							dir_y.y = 1;
							dir_y.z = 0;

							// Example at ratio 0.5: width factor 0.2 + 0.8*0.25 = 0.4 and height
							// factor 0.75. At 1.0 the quad is full width and zero height.
							float ratio_sq = active_ratio * active_ratio;
							scale.x = p.scale_x * (0.2f + 0.8f * ratio_sq);	// 横に伸びて消える
							scale.y = p.scale_y * (1.0f - ratio_sq);

							float alpha;
							// Alpha rises from 0 to 1 over the first 20% of life, holds until 50%,
							// then falls to 0; for example, ratio 0.75 gives 0.5.
							if (active_ratio < 0.2f) {
								alpha = active_ratio * 5.0f;
							} else if (active_ratio < 0.5f) {
								alpha = 1.0f;
							} else {
								alpha = 1.0f - (active_ratio - 0.5f) * 2.0f;
							}
							faceColor.a = orgColor.a * alpha;

							st0.x = ORG_ST0.x;
							st1.x = ORG_ST1.x;
							// If the bit is clear, st0.y and st1.y are swapped, which flips the
							// texture vertically.
							if ((p.unique & 0x20000u) == 0) {
								st0.y = ORG_ST1.y;
								st1.y = ORG_ST0.y;
							} else {
								st0.y = ORG_ST0.y;
								st1.y = ORG_ST1.y;
							}

							if (is_trs) {
								pos.x = p.pos.x * trs_scale1.x;
								pos.y = p.pos.y * trs_scale1.y;
								pos.z = p.pos.z * trs_scale1.z;
							} else {
								pos = p.pos;
							}
							trs_rotate.GetRotate( out pos, ref pos );

							Rot2Vec( ref dir_x, ref dir_y, ref trs_rotate );

							// adjust center
							pos.x += trs_pos.x;
							pos.y += trs_pos.y;
							pos.z += trs_pos.z;
							pos.x -= trs_pos.x;
							pos.y -= trs_pos.y;
							pos.z -= trs_pos.z;

							float forefront = scale.x * trs_scale1.x;
							float h = scale.y * trs_scale1.y;
								// Moves the quad's anchor along the rotated x axis by 0.8 of its
								// scaled width.
								float mid_front = 0.8f * forefront;
							pos.x += dir_x.x * mid_front;
							pos.y += dir_x.y * mid_front;
							pos.z += dir_x.z * mid_front;

							// dir_x and dir_y become the scaled edge vectors given to SetVtxPos.
							dir_x.x *= forefront;
							dir_x.y *= forefront;
							dir_x.z *= forefront;

							dir_y.x *= h;
							dir_y.y *= h;
							dir_y.z *= h;

							SetVtxPos( top_v, ref pos, ref dir_x, ref dir_y );

							SetVtxUV( _uvs, top_v, ref st0, ref st1 );

							if (_enableColorUpdate) {
								SetVtxColor( _colors, top_v, ref faceColor );
							} else {
								SetVtxAlpha( _colors, top_v, ref faceColor );
							}

							if (--live_ptcl_count == 0) {
								break;
							}
						}
					}
				}
			}
		}
	}
}
