/*
 * Runs a single-particle part of an effect. While the plug is enabled and CanEmit allows, it
 * spawns one quad every 200 frames, keeps it for 150 frames, and writes its vertices and colors
 * into the mesh arrays of rhyme.rymFXParticle2Base. updateFunc emits into a free slot of the one
 * 16-slot block, then updatePtcls ages, retires or redraws each live slot. A slot is free when
 * frame is float.MaxValue. The quad shrinks from 20 times its base size while fading in, and its
 * green channel falls to zero.
 */
namespace eel
{
	class EeL_btl_clear_01p0 : rhyme.rymFXParticle2Base
	{
		class Ptcl
		{
			public UnityEngine.Vector3 pos;
			public UnityEngine.Vector3 init_pos;
			/// <summary>
			/// Age in frames. float.MaxValue marks a free slot, and a negative value is a late
			/// spawn not yet aged.
			/// </summary>
			public float frame = float.MaxValue;
		}

		/// <summary>
		/// Group of 16 slots; slot i owns the four vertices from idx_top + i*4.
		/// </summary>
		class Block
		{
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

		Block[] m_blocks = new Block[1];

		public EeL_btl_clear_01p0() : base(0)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num = 1;	// 最大パーティクル数

			{
				// Fixed UV rectangle, u 0.5 to 0.75 and v 0.75 to 1. UVs are never rewritten, so
				// Update only reassigns vertices.
				UnityEngine.Vector2[] uv_tbl = new UnityEngine.Vector2[] {
					new UnityEngine.Vector2( 0.5f, 0.75f ),
					new UnityEngine.Vector2( 0.75f, 0.75f ),
					new UnityEngine.Vector2( 0.5f, 1.0f ),
					new UnityEngine.Vector2( 0.75f, 1.0f ),
				};
				// The base color has no blue, matching faceColor.b = 0 in updatePtcls.
				InitMesh(
					16,
					new UnityEngine.Color( 1.0f, 1.0f, 0, 1 ) * m_plug.real_color,
					uv_tbl
				);
			}

			for (int i = 0; i < m_blocks.Length; i++) {
				m_blocks[i] = new Block( i * 64 );
			}
		}

		public override void Update( UnityEngine.Camera camera, float elapsed_frame )
		{
			float now_frame = m_fx.GetCurFrame();
			updateFunc( elapsed_frame, now_frame, true );
			m_mesh.vertices = m_verts;	// 全部の地点を更新したいのだから、これは必要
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
				// Countdown timer: each loop pass spawns one particle and adds 200.
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0) {
					UnityEngine.Vector3 init_pos = m_plug.transform.position;
					// 200 f に一個のパーティクルを作る
					for (; m_emit_frame <= 0; m_emit_frame += 200) {
						// パーティクルを作る
						float local_frame2 = local_frame;
						float progress_ratio = local_frame2 / m_plug.frame_num;
						// Spawns more than 150 frames late would already be dead, so they are
						// skipped while the timer still advances.
						float late_frame = -m_emit_frame;
						if ( late_frame > 150 ) {
							continue;
						}

						Ptcl ptcl = null;
						{
							// パーティクル配列を（粗く）確保
							int x = m_find_x;
							int y = m_find_y;
							// Scans from the saved cursor and wraps blocks when x reaches 16,
							// until i, which drops per slot checked, runs out or a free slot
							// zeroes it.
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
							m_find_x = x;
							m_find_y = y;
							// No free slot, so this spawn is dropped.
							if (ptcl == null) {
								continue;
							}
						}

						// Example: if the timer was pushed to -30, frame is -30, and the aging
						// pass in this same update turns it into 30 (ratio 0.2).
						ptcl.frame = -late_frame;
						ptcl.init_pos = init_pos;
						ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
					}
				}
			}

			// Runs every update, so the live particle keeps aging after emission stops.
			updatePtcls( elapsed_frame );
		}

		void updatePtcls( float elapsed_frame )
		{
			UnityEngine.Vector3 trs_pos, trs_scale1, trs_normal, trs_tangent, trs_binormal;
			UnityEngine.Quaternion trs_rot;
			rhyme.rymMatrix3x3 trs_rotate;
			bool is_trs = GetTRS(
				out trs_pos,
				out trs_rot,
				out trs_scale1,

				out trs_rotate,
				out trs_normal, out trs_tangent, out trs_binormal
			);
			// With zero or negative elapsed time, the particle is redrawn at its current age
			// without aging or retiring.
			bool is_increment = elapsed_frame > 0;

			UnityEngine.Color orgColor = m_plug.real_color;
			UnityEngine.Color faceColor = new UnityEngine.Color();
			m_update_color = true;
			faceColor.r = orgColor.r;
			faceColor.b = 0;

			UnityEngine.Vector3 dir_x = new UnityEngine.Vector3( 1, 0, 0 );
			UnityEngine.Vector3 dir_y = new UnityEngine.Vector3( 0, 1, 0 );
			UnityEngine.Vector3 scale = new UnityEngine.Vector3( 1,1,1 );

			//
			// ブロック処理
			//
			foreach (Block b in m_blocks) {
				if (b == null) {
					break;
				}
				if (b.use_count > 0) {
					int live_ptcl_count = b.use_count;

					// Base quad size, before scale_ratio and the transform scale are applied.
					const float ORG_SCALE_X = 90;
					const float ORG_SCALE_Y = 90;

					// Stops once every occupied slot has been visited, as counted by
					// live_ptcl_count.
					for (int i = 15; i >= 0; i--) {
						Ptcl p = b.ptcls[i];
						if (p.frame != float.MaxValue) {	// 死んでたら無視
							// パーティクルのインデックスから頂点の開始地点を計算
							int top_v = b.idx_top + (i << 2);

							float active_ratio;
							float f;
							if (is_increment) {
								// A non-negative age grows by elapsed_frame, while a late spawn
								// jumps to its lateness.
								if (p.frame >= 0) {
									f = elapsed_frame;
									p.frame += f;
								} else {
									f = -p.frame;
									p.frame = f;
								}
								// Past 150 frames the slot is freed, its vertices are cleared and
								// both counters drop.
								if (p.frame > 150 ) {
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
								active_ratio = f * (1.0f / 150f);
							} else {
								f = p.frame;
								active_ratio = f * (1.0f / 150f);
							}

							// active_ratio は、当該パーティクルにとっての frame / lifeframe の割合

							UnityEngine.Vector3 pos;

							// Reset per particle because Rot2Vec and the multiplies below change
							// the axes in place.
							dir_x.x = 1;
							dir_x.y = 0;
							dir_x.z = 0;
							dir_y.x = 0;
							dir_y.y = 1;
							dir_y.z = 0;

							float scale_ratio;
							// Size falls linearly from 20 times to 1 time over the first 10% of
							// life. Example: ratio 0.05 gives 10.5, so 945 by 945.
							if (active_ratio < 0.1f) {
								scale_ratio = 20 + -19 * (active_ratio * 10.0f);
							} else {
								scale_ratio = 1;
							}
							scale.x = ORG_SCALE_X * scale_ratio;
							scale.y = ORG_SCALE_Y * scale_ratio;

							float green;
							// Green factor goes from 0.502935 to 0.252446 over the first 20% of
							// life, then to 0 by 25%. Example: ratio 0.1 gives about 0.3777.
							if (active_ratio < 0.2f) {
								green = 0.502935f + -0.250489f * (active_ratio * 5.0f);
							} else if (active_ratio < 0.25f) {
								green = 0.252446f + -0.252446f * ((active_ratio - 0.2f) * (1.0f / 0.05f));
							} else {
								green = 0;
							}
							faceColor.g = orgColor.g * green;

							float alpha;
							// Alpha fades in over the first 10% of life, then stays at the plug's
							// alpha.
							if (active_ratio < 0.1f) {
								alpha = active_ratio * 10.0f;
							} else {
								alpha = 1.0f;
							}
							faceColor.a = orgColor.a * alpha;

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

							// Scales the rotated axes into the quad's edge vectors for SetVtxPos.
							dir_x.x *= forefront;
							dir_x.y *= forefront;
							dir_x.z *= forefront;

							dir_y.x *= h;
							dir_y.y *= h;
							dir_y.z *= h;

							SetVtxPos( top_v, ref pos, ref dir_x, ref dir_y );

							// Color is written on every update because green and alpha change with
							// age.
							SetVtxColor( m_colors, top_v, ref faceColor );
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
