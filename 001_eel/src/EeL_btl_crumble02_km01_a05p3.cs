/*
 * Spawns one particle every 2 frames into a pool of two 16-slot blocks (32 slots) and, on each
 * Update, ages, moves, spins, shrinks and drops every live one before writing its four-vertex quad
 * and copying vertices and UVs to the mesh. Alpha is taken from the plug colour with no fade, and
 * colour is written only when update_color is set. A free slot has frame float.MaxValue, and
 * use_count and m_active_num rise on each spawn and fall on each expiry. Init must run before
 * Update, since it builds the blocks and the mesh.
 */
using rhyme;
using UnityEngine;
namespace eel
{
	internal class EeL_btl_crumble02_km01_a05p3 : rymFXParticle2Base
	{
		/// <summary>
		/// Pool entry; w0 and w1 are start and end speed along speed, w2 and w3 the start and end
		/// extra spin about Z over its life.
		/// </summary>
		private class Ptcl
		{
			public float frame = float.MaxValue;

			public Vector3 pos;

			public Vector3 init_pos;

			public float life;

			public Vector3 speed;

			public Quaternion rot;

			public float scale_x;

			public float scale_y;

			/// <summary>
			/// Random bits; bits 16 and 17 mirror the UVs on x and on y.
			/// </summary>
			public uint unique;

			public float w0;

			public float w1;

			public float w2;

			public float w3;
		}

		/// <summary>
		/// Sixteen slots; slot k's quad uses vertices from idx_top + 4k.
		/// </summary>
		private class Block
		{
			public int use_count;

			public int idx_top;

			public EeL_btl_crumble02_km01_a05p3.Ptcl[] ptcls = new EeL_btl_crumble02_km01_a05p3.Ptcl[16];

			public Block(int idx)
			{
				this.idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new EeL_btl_crumble02_km01_a05p3.Ptcl();
				}
			}
		}

		/// <summary>
		/// Filled by Init; null entries make UpdateParticles stop.
		/// </summary>
		private EeL_btl_crumble02_km01_a05p3.Block[] m_blocks = new EeL_btl_crumble02_km01_a05p3.Block[2];

		public EeL_btl_crumble02_km01_a05p3() : base(3)
		{
		}

		public override void Init()
		{
			this.m_max_ptcl_num = 30u;
			Vector2[] uv = new Vector2[]
			{
				default(Vector2),
				default(Vector2),
				default(Vector2),
				default(Vector2)
			};
			base.InitMesh(32, new Color(0.502935f, 0.502935f, 0.502935f, 1f) * this.m_plug.real_color, uv);
			for (int i = 0; i < 2; i++)
			{
				// Vertex bases 0 and 64, 16 slots × 4 vertices apart.
				this.m_blocks[i] = new EeL_btl_crumble02_km01_a05p3.Block(i * 64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			this.Emit(elapsed_frame, this.m_fx.GetCurFrame(), true);
			this.m_mesh.vertices = this.m_verts;
			this.m_mesh.uv = this.m_uvs;
		}

		private void Emit(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float local_frame = cur_frame - this.m_plug.start;
			bool enable = this.m_plug.IsEnable(cur_frame);
			if (enable && base.CanEmit())
			{
				// The timer runs only while the plug is enabled and CanEmit allows; each pass
				// spawns one particle and adds 2 frames.
				this.m_emit_frame -= elapsed_frame;
				if (this.m_emit_frame <= 0f)
				{
					Vector3 position = this.m_plug.transform.position;
					while (this.m_emit_frame <= 0f)
					{
						float frame = local_frame;
						float rate = frame / this.m_plug.frame_num;
						// Frames since this spawn was due: a timer of -3 gives over 3, so the
						// particle starts at frame -3 and is aged 3 frames on its first update.
						float over = -this.m_emit_frame;
						float life = 90f + this.m_rand.GetFloatSymmetry(30f);
						// Drop the particle if its life would already be over.
						if (over <= life)
						{
							EeL_btl_crumble02_km01_a05p3.Ptcl ptcl = null;
							int find_x = this.m_find_x;
							int find_y = this.m_find_y;
							// Scan up to all 32 slots from the cursor, wrapping over both blocks;
							// if every slot is busy the particle is dropped.
							int rest = 32;
							while (rest > 0)
							{
								EeL_btl_crumble02_km01_a05p3.Block block = this.m_blocks[find_y];
								while (find_x < 16)
								{
									if (block.ptcls[find_x].frame == float.MaxValue)
									{
										ptcl = block.ptcls[find_x];
										block.use_count++;
										this.m_active_num++;
										this.m_find_x = find_x + 1;
										this.m_find_y = find_y;
										rest = 0;
										break;
									}
									find_x++;
									rest--;
								}
								find_x = 0;
								if (++find_y >= 2)
								{
									find_y = 0;
								}
							}
							// Leaves the cursor at slot 0 of the block after the one searched
							// last.
							this.m_find_x = find_x;
							this.m_find_y = find_y;
							if (ptcl != null)
							{
								ptcl.life = life;
								ptcl.frame = -over;
								ptcl.init_pos = position;
								ptcl.pos.x = this.m_rand.GetFloatSymmetry(4f);
								ptcl.pos.y = this.m_rand.GetFloatSymmetry(0.5f);
								ptcl.pos.z = 0f;
								float angle = this.m_rand.GetFloatSymmetry(6.28318548f);
								rymUtil.QuaternionZXY(out ptcl.rot, angle, 0f, 0f);
								// Fixed direction of length 1 (0.173648² + 0.984808² ≈ 1), tilted
								// by small random angles about each axis.
								ptcl.speed.x = 0f;
								ptcl.speed.y = -0.173648f;
								ptcl.speed.z = -0.984808f;
								rymUtil.RotateZXY(ref ptcl.speed, this.m_rand.GetFloatSymmetry(0.174533f), this.m_rand.GetFloatSymmetry(0.174533f), this.m_rand.GetFloatSymmetry(0.174533f));
								// Separate random values for x and y, so a quad's width and height
								// can differ.
								float scale_x = 0.25f + this.m_rand.GetFloatSymmetry(0.1f);
								float scale_y = 0.25f + this.m_rand.GetFloatSymmetry(0.1f);
								ptcl.scale_x = scale_x;
								ptcl.scale_y = scale_y;
								ptcl.unique = this.m_rand.GetUIntMax();
								ptcl.w0 = 0.12f + this.m_rand.GetFloatSymmetry(0.03f);
								ptcl.w1 = 0.04f + this.m_rand.GetFloatSymmetry(0.01f);
								ptcl.w2 = 0f;
								// Extra spin reached at death; w2 at 0 means none at birth.
								ptcl.w3 = this.m_rand.GetFloatSymmetry(3.14159274f);
							}
						}
						this.m_emit_frame += 2f;
					}
				}
			}
			this.UpdateParticles(elapsed_frame);
		}

		/// <summary>
		/// Walks slots 15 down to 0 in each block and stops when remain reaches zero; ages, moves
		/// and expires particles only when elapsed_frame &gt; 0.
		/// </summary>
		private void UpdateParticles(float elapsed_frame)
		{
			Vector3 offset;
			Vector3 scale;
			Vector3 pos;
			Vector3 left;
			Vector3 up;
			Quaternion rotation;
			rymMatrix3x3 matrix;
			bool trs = base.GetTRS(out offset, out rotation, out scale, out matrix, out pos, out left, out up);
			bool advance = elapsed_frame > 0f;
			Vector2 uv_min = new Vector2(0f, 0f);
			Vector2 uv_max = new Vector2(1f, 1f);
			Vector2 uv0 = new Vector2();
			Vector2 uv1 = new Vector2();
			Color color = new Color(this.m_plug.real_color.r * 0.502935f, this.m_plug.real_color.g * 0.502935f, this.m_plug.real_color.b * 0.502935f, this.m_plug.real_color.a);
			// m_update_color is not set here, so colours are written only when the plug or the
			// base flag asks for it.
			bool update_color = this.m_plug.update_color || this.m_update_color;
			Quaternion rot = new Quaternion();
			Vector3 size = new Vector3(1f, 1f, 1f);
			Vector2[] uvs = this.m_uvs;
			Color[] colors = this.m_colors;
			foreach (EeL_btl_crumble02_km01_a05p3.Block block in this.m_blocks)
			{
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int remain = block.use_count;
					for (int k = 15; k >= 0; k--)
					{
						EeL_btl_crumble02_km01_a05p3.Ptcl ptcl = block.ptcls[k];
						if (ptcl.frame == float.MaxValue)
						{
							continue;
						}
						int idx = block.idx_top + (k << 2);
						float rate;
						float step;
						float frame;
						if (advance)
						{
							if (ptcl.frame >= 0f)
							{
								step = elapsed_frame;
								ptcl.frame += step;
							}
							else
							{
								step = -ptcl.frame;
								ptcl.frame = step;
							}
							// Expired: clear the quad, free the slot and lower both counters.
							if (ptcl.frame > ptcl.life)
							{
								base.ClearVtx(idx);
								ptcl.frame = float.MaxValue;
								block.use_count--;
								this.m_active_num--;
								if (--remain == 0)
								{
									break;
								}
								continue;
							}
							frame = ptcl.frame;
							rate = frame / ptcl.life;
							float t = rate;
							// Ease-in: speed stays near w0 early and reaches w1 at death; with w0
							// 0.12 and w1 0.04, half life gives 0.12 - 0.08 × 0.25 = 0.10.
							t *= t;
							float velocity = ptcl.w0 + (ptcl.w1 - ptcl.w0) * t;
							step = velocity * step;
							ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * step;
							ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * step;
							ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * step;
						}
						else
						{
							frame = ptcl.frame;
							rate = frame / ptcl.life;
						}
						float spin_t = rate;
						// Spin grows linearly from w2 to w3 over life and is combined with the
						// start rotation.
						float spin = ptcl.w2 + (ptcl.w3 - ptcl.w2) * spin_t;
						rymUtil.QuaternionZXY(out rot, spin, 0f, 0f);
						rymUtil.QuaternionMul(ref rot, ref ptcl.rot);
						float scale_t = rate;
						// Size shrinks as 1 - 0.6 × rate², ending at 0.4 of the start size.
						scale_t *= scale_t;
						float size_x = 1f + -0.6f * scale_t;
						float size_y = 1f + -0.6f * scale_t;
						size.x = ptcl.scale_x * size_x;
						size.y = ptcl.scale_y * size_y;
						if ((ptcl.unique & 65536u) == 0u)
						{
							uv0.x = uv_max.x;
							uv1.x = uv_min.x;
						}
						else
						{
							uv0.x = uv_min.x;
							uv1.x = uv_max.x;
						}
						if ((ptcl.unique & 131072u) == 0u)
						{
							uv0.y = uv_max.y;
							uv1.y = uv_min.y;
						}
						else
						{
							uv0.y = uv_min.y;
							uv1.y = uv_max.y;
						}
						if (trs)
						{
							pos.x = ptcl.pos.x * scale.x;
							pos.y = ptcl.pos.y * scale.y;
							pos.z = ptcl.pos.z * scale.z;
						}
						else
						{
							pos = ptcl.pos;
						}
						matrix.GetRotate(out pos, ref pos);
						pos.x = pos.x + offset.x;
						pos.y = pos.y + offset.y;
						pos.z = pos.z + offset.z;
						// The drop is added after the matrix rotation, so the effect's rotation
						// does not tilt it: f(f+1)/2 × 0.002, about 0.11 at frame 10 and 8.19 at
						// frame 90.
						float fall_frame = ptcl.frame;
						float fall = fall_frame * 0.5f * (fall_frame + 1f);
						pos.y += fall * -0.002f;
						base.Rot2VecBB(out left, out up, ref rot);
						pos.x = pos.x - offset.x;
						pos.y = pos.y - offset.y;
						pos.z = pos.z - offset.z;
						float width = size.x * scale.x;
						float height = size.y * scale.y;
						left.x = left.x * width;
						left.y = left.y * width;
						left.z = left.z * width;
						up.x = up.x * height;
						up.y = up.y * height;
						up.z = up.z * height;
						base.SetVtxPos(idx, ref pos, ref left, ref up);
						rymFXParticle2Base.SetVtxUV(uvs, idx, ref uv0, ref uv1);
						if (update_color)
						{
							rymFXParticle2Base.SetVtxColor(colors, idx, ref color);
						}
						// Early exit once every counted particle is processed.
						if (--remain == 0)
						{
							break;
						}
					}
				}
			}
		}
	}
}
