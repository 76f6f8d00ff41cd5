/*
 * Drives a camera-facing particle effect of up to 16 quads held in one block of 64 vertices. While
 * the plug is enabled, OnDraw emits a particle every 4 frames into a free slot found by scanning
 * from a saved cursor. The private Update then ages each live particle, frees it after 30 frames,
 * and writes its vertex positions, UVs and colors. Each particle stays at the plug's world
 * position taken at spawn and shrinks from 250 to 25 units. Its color brightens from black to
 * white, loses blue and half its green, then fades to black. Init must run before the public
 * Update, because Init builds the mesh and the block that Update writes into.
 */
namespace eel
{
	class EeL_btl_bakuso_start_01p3 : rhyme.rymFXParticle2Base
	{
		/// <summary>
		/// One block of 16 particle slots. Init fills it, and the private Update stops at the first
		/// null entry, so nothing is drawn before Init has run.
		/// </summary>
		Block[] m_blocks = new Block[1];
		static class ID { public const uint btl_bakuso_start_01p3 = 6; }	// object index

		public EeL_btl_bakuso_start_01p3() : base(ID.btl_bakuso_start_01p3) {}

		public override void Init()
		{
			m_max_ptcl_num = 7;
			var uv_init = new UnityEngine.Vector2[]{
				new UnityEngine.Vector2(),
				new UnityEngine.Vector2(),
				new UnityEngine.Vector2(),
				new UnityEngine.Vector2(),
			};
			// Builds 16 quads, one per slot, colored white times the plug's real_color. The UVs
			// start at zero, and each live quad gets its own through SetVtxUV.
			base.InitMesh(16, new UnityEngine.Color(1f, 1f, 1f, 1f) * m_plug.real_color, uv_init);

			// Each block owns 16 quads of 4 vertices, so block i begins at vertex 64*i; the only
			// block here begins at 0.
			for(int i=0; i<1; i++) m_blocks[i] = new Block(i*16*4);
		}

		public override void Update(UnityEngine.Camera camera, float elapsed_frame)
		{
			// OnDraw runs at the effect's current frame, and the vertex and UV arrays it fills are
			// then pushed to the mesh.
			OnDraw(
				elapsed_frame,
				m_fx.GetCurFrame(),
				true
			);

			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		void OnDraw(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float elp = cur_frame - m_plug.start;

			bool enable = m_plug.IsEnable(cur_frame);
			if(enable)
			{
				if(this.CanEmit())
				{
					// m_emit_frame counts down the frames to the next emission. When elapsed time
					// overshoots, the loop below emits every particle that was due, spaced 4
					// frames apart.
					m_emit_frame -= elapsed_frame;
					if(m_emit_frame <= 0f)
					{
						var pos = m_plug.transform.position;
						var rot = m_plug.transform.rotation;
						var rot3x3 = new rhyme.rymMatrix3x3();
						rot3x3.FromQuaternion(ref rot);

						while(m_emit_frame <= 0f)
						{
							float globalRatio = elp/m_plug.frame_num;

							// real_frame is how many frames ago this particle should have been
							// born. For example, m_emit_frame -6 gives a particle already 6 frames
							// old. One older than the 30-frame life is not spawned, but it still
							// advances the timer.
							float real_frame = -m_emit_frame;
							if(real_frame <= 30f)
							{
								Ptcl add_ptcl = null;
								{
									int x = m_find_x;
									int y = m_find_y;
									// Checks at most 16 slots, starting at the saved cursor and
									// wrapping across blocks; a slot is free while its frame is
									// float.MaxValue. If no slot is free, add_ptcl stays null and
									// this emission is dropped.
									for(int add_num=16; add_num>0; ) {
										var block = m_blocks[y];
										for(; x<16; x++, add_num--) {
											var ptcl = block.ptcls[x];
											if(ptcl.frame == float.MaxValue)
											{
												add_ptcl = ptcl;
												block.use_count++;
												m_active_num++;
												m_find_x = x + 1;
												m_find_y = y;
												add_num = 0;
												break;
											}
										}
										x = 0;
										if(++y >= 1) y = 0;
									}
									m_find_x = x;
									m_find_y = y;
								}

								if(add_ptcl != null)
								{
									// A negative frame marks a particle born in this call. The
									// private Update turns it into a positive age instead of
									// adding elapsed_frame, so the catch-up time is not counted
									// twice.
									add_ptcl.frame = -real_frame;
									add_ptcl.init_pos = pos;
									add_ptcl.init_rot = rot3x3;
									add_ptcl.pos.x = add_ptcl.pos.y = add_ptcl.pos.z = 0f;
									add_ptcl.unique = m_rand.GetUIntMax();
								}
							}

							m_emit_frame += 4f;
						}
					}
				}
			}

			Update(elapsed_frame);
		}

		void Update(float elapsed_frame)
		{
			UnityEngine.Vector3 offset;
			UnityEngine.Quaternion rot;
			UnityEngine.Vector3 scl;
			rhyme.rymMatrix3x3 rot3x3;
			bool isoffset = base.GetTRS(
				out offset,
				out rot,
				out scl,
				out rot3x3,
				out var tmp_pos,
				out var tmp_tan,
				out var tmp_bin
			);

			// When no frames have elapsed, particles are redrawn but are neither aged nor freed.
			bool is_ptcl_update = (elapsed_frame > 0f);

			UnityEngine.Vector2 vec2_0 = new UnityEngine.Vector2(0f, 0f);
			UnityEngine.Vector2 vec2_1 = new UnityEngine.Vector2(1f, 1f);
			UnityEngine.Vector2 vec2_min = new UnityEngine.Vector2();
			UnityEngine.Vector2 vec2_max = new UnityEngine.Vector2();

			var init_color = m_plug.real_color;
			var cur_color = new UnityEngine.Color();
			m_update_color = true;

			cur_color.a = init_color.a;

			UnityEngine.Vector3 right, up;
			{
				{
					var _rot = rhyme.rymFXObject._cam_rot * new UnityEngine.Quaternion(0f, 0f, 0f, 1f);
					// right and up come from the camera rotation, so every quad faces the camera.
					base.Rot2Vec(out right, out up, ref _rot);
				}
			}

			var cur_pos = new UnityEngine.Vector3(1f, 1f, 1f);
			var uvs = m_uvs;
			UnityEngine.Color[] colors = m_colors;

			foreach(var blocks in m_blocks)
			{
				if(blocks == null) break;
				if(blocks.use_count <= 0) continue;

				int remain = blocks.use_count;
				// Walks the slots from 15 down. remain starts at the block's live count and ends
				// the walk once every live particle has been handled.
				for(int i=15; i>=0; i--)
				{
					var ptcl = blocks.ptcls[i];
					if(ptcl.frame == float.MaxValue) continue;

					int start_idx = blocks.idx_top + (i << 2);

					float frame_ratio;
					if(is_ptcl_update)
					{
						float elp;
						if(ptcl.frame >= 0f) {
							elp = elapsed_frame;
							ptcl.frame += elp;
						}
						else {
							elp = -ptcl.frame;
							ptcl.frame = elp;
						}

						// After 30 frames the slot is freed: its quad is cleared and both live
						// counters drop.
						if(ptcl.frame > 30f)
						{
							ClearVtx(start_idx);
							ptcl.frame = float.MaxValue;
							blocks.use_count--;
							m_active_num--;
							if(--remain == 0) break;
							continue;
						}
						else
						{
							// 0.033333334 is 1/30, so frame_ratio runs from 0 to 1 over the
							// 30-frame life.
							frame_ratio = ptcl.frame*0.033333334f;
						}
					}
					else
					{
						frame_ratio = ptcl.frame*0.033333334f;
					}

					#region pos
					var pos = ptcl.pos;
					tmp_tan = right;
					tmp_bin = up;
					#endregion

					#region size
					{
						float size_ratio = frame_ratio;
						// The term 2r - r² eases out, going from 0 at r=0 to 1 at r=1. At r=0.5 it
						// is 0.75, giving size 1 - 0.675 = 0.325, which is 81.25 units.
						size_ratio = -size_ratio * (size_ratio - 2.0f);
						float size_x = 1.0f + -0.9f * size_ratio;
						float size_y = 1.0f + -0.9f * size_ratio;

						cur_pos.x = 250f * size_x;
						cur_pos.y = 250f * size_y;
					}
					#endregion

					#region color
					{
						float color_ratio = frame_ratio;
						float r, g, b;
						// Three phases that meet at their borders. Color goes from black to white
						// by 0.2, then blue falls to 0 and green to about 0.503 by 0.5, then red
						// and green fall to 0 by 1. The result scales real_color, and alpha keeps
						// its value.
						if(color_ratio < 0.2f)
						{
							color_ratio *= 5f;
							r = color_ratio;
							g = color_ratio;
							b = color_ratio;
						}
						else if(color_ratio < 0.5f)
						{
							color_ratio = (color_ratio-0.2f) * (1f/(0.5f-0.2f));
							r = 1f;
							g = 1.0f + -0.497064971923828f * color_ratio;
							b = 1f-color_ratio;
						}
						else
						{
							color_ratio = (color_ratio-0.5f) * 2f;
							r = 1f-color_ratio;
							g = 0.502934992313385f + -0.502934992313385f * color_ratio;
							b = 0f;
						}

						cur_color.r = init_color.r * r;
						cur_color.g = init_color.g * g;
						cur_color.b = init_color.b * b;
					}
					#endregion

					#region uv
					// A clear bit swaps min and max, which mirrors the texture on that axis. Bits
					// 16 and 17 of unique therefore choose one of four orientations per particle.
					if((ptcl.unique & 0x10000u) == 0u)
					{
						vec2_min.x = vec2_1.x; vec2_max.x = vec2_0.x;
					}
					else
					{
						vec2_min.x = vec2_0.x; vec2_max.x = vec2_1.x;
					}
					if((ptcl.unique & 0x20000u) == 0u)
					{
						vec2_min.y = vec2_1.y; vec2_max.y = vec2_0.y;
					}
					else
					{
						vec2_min.y = vec2_0.y; vec2_max.y = vec2_1.y;
					}
					#endregion

					#region pos
					if(isoffset)
					{
						// ptcl.pos stays zero in this effect, so the final position is init_pos
						// minus offset.
						pos.x = ptcl.pos.x * scl.x;
						pos.y = ptcl.pos.y * scl.y;
						pos.z = ptcl.pos.z * scl.z;
					}
					else
					{
						pos = ptcl.pos;
					}

					ptcl.init_rot.GetRotate(out pos, ref pos);
					pos.x = pos.x + ptcl.init_pos.x;
					pos.y = pos.y + ptcl.init_pos.y;
					pos.z = pos.z + ptcl.init_pos.z;
					// Adds the spawn position and then subtracts the current offset, so the
					// particle stays where it was spawned.
					pos.x = pos.x - offset.x;
					pos.y = pos.y - offset.y;
					pos.z = pos.z - offset.z;
					#endregion

					#region size
					// The quad size is multiplied by the object scale from GetTRS, and tan and bin
					// become the sized edge vectors handed to SetVtxPos.
					var vtx_size_x = cur_pos.x * scl.x;
					var vtx_size_y = cur_pos.y * scl.y;
					tmp_tan.x *= vtx_size_x;
					tmp_tan.y *= vtx_size_x;
					tmp_tan.z *= vtx_size_x;
					tmp_bin.x *= vtx_size_y;
					tmp_bin.y *= vtx_size_y;
					tmp_bin.z *= vtx_size_y;
					#endregion

					base.SetVtxPos(start_idx, ref pos, ref tmp_tan, ref tmp_bin);
					rhyme.rymFXParticle2Base.SetVtxUV(uvs, start_idx, ref vec2_min, ref vec2_max);
					rhyme.rymFXParticle2Base.SetVtxColor(colors, start_idx, ref cur_color);

					if(--remain == 0) break;
				}
			}
		}

		class Ptcl
		{
			/// <summary>
			/// float.MaxValue marks a free slot, and a negative value marks a particle that was
			/// spawned but not yet aged.
			/// </summary>
			public float frame = float.MaxValue;
			public UnityEngine.Vector3 pos;//ローカルな初期位置
			public UnityEngine.Vector3 init_pos;//生成時点での oneshot の初期位置
			public rhyme.rymMatrix3x3 init_rot;//生成時点での oneshot の初期回転
			public uint unique;
		}

		class Block
		{
			public int use_count;
			public Ptcl[] ptcls = new Ptcl[16];
			/// <summary>
			/// This is the index of the first vertex of this block's 16 quads.
			/// </summary>
			public int idx_top;
			
			public Block(int idx)
			{
				idx_top = idx;
				for(int i=0; i<16; i++) ptcls[i] = new Ptcl();
			}
		}
	}
}
