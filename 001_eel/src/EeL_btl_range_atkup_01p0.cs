/*
 * Runs a particle layer that emits one quad every 8 frames into a pool of 16 slots and ages each
 * quad over a 16-frame life. Update reads the effect's current frame, EffectMain spends the
 * emission timer m_emit_frame and claims free slots, and Main ages, expires and redraws the live
 * slots before Update copies m_verts into the mesh. A slot is free while its frame holds
 * float.MaxValue, and Block.use_count and m_active_num rise and fall with each claim and release.
 * Each quad grows taller and narrower with age and passes through three colour segments.
 */
using UnityEngine;
using rhyme;
namespace eel
{
internal class EeL_btl_range_atkup_01p0 : rymFXParticle2Base
{
	private Block[] m_blocks = new Block[1];

	public EeL_btl_range_atkup_01p0() : base(0)
	{
	}

	public override void Init()
	{
		this.m_max_ptcl_num = 2u;
		Vector2[] uvs = new Vector2[]
		{
			new Vector2(0f, 0f),
			new Vector2(1f, 0f),
			new Vector2(0f, 1f),
			new Vector2(1f, 1f)
		};
		// One quad per slot: 16 quads for the single 16-slot block, each showing the whole texture
		// through the four fixed UVs.
		base.InitMesh(16, new Color(1f, 1f, 1f, 1f) * this.m_plug.real_color, uvs);
		for (int i = 0; i < 1; i++)
		{
			// idx_top is the block's first vertex; 16 slots of 4 vertices gives 64 per block.
			this.m_blocks[i] = new Block(i * 64);
		}
	}

	public override void Update(Camera camera, float elapsed_frame)
	{
		float cur_frame = this.m_fx.GetCurFrame();
		this.EffectMain(elapsed_frame, cur_frame, true);
		this.m_mesh.vertices = this.m_verts;
	}


	private void EffectMain(float elapsed_frame, float cur_frame, bool enable_skip)
	{
		// Frames elapsed since this layer's start; it feeds only the unused rate below.
		float local_frame = cur_frame - this.m_plug.start;
		bool enable = this.m_plug.IsEnable(cur_frame);
		if (enable && this.CanEmit())
		{
			// Each pass of the loop below claims at most one particle and adds 8, so a long step
			// catches up with several emissions. Example: timer 1 and elapsed 3 give -2, so one
			// particle with late_frame 2 is emitted and the timer becomes 6.
			this.m_emit_frame -= elapsed_frame;
			if (this.m_emit_frame <= 0f)
			{
				Vector3 position = this.m_plug.transform.position;
				while (this.m_emit_frame <= 0f)
				{
					float rate = local_frame / this.m_plug.frame_num;
					float late_frame = -this.m_emit_frame;
					// A particle due more than its 16-frame life ago would already be dead, so no
					// slot is claimed, but the timer still advances.
					if (late_frame <= (float)16)
					{
						Ptcl ptcl = null;
						int x = this.m_find_x;
						int y = this.m_find_y;
						// tries limits the scan to the 16 slots, starting at the saved cursor and
						// wrapping. When the pool is full, ptcl stays null and this emission is
						// dropped.
						int tries = 16;
						while (tries > 0)
						{
							Block block = this.m_blocks[y];
							while (x < 16)
							{
								if (block.ptcls[x].frame == 3.402823E+38f)
								{
									ptcl = block.ptcls[x];
									block.use_count++;
									this.m_active_num++;
									this.m_find_x = x + 1;
									this.m_find_y = y;
									tries = 0;
									break;
								}
								x++;
								tries--;
							}
							x = 0;
							y++;
							if (y >= 1)
							{
								y = 0;
							}
						}
						this.m_find_x = x;
						this.m_find_y = y;
						if (ptcl != null)
						{
							// A negative frame stores how late the particle was born. On its first
							// update, Main turns this into a positive age instead of adding
							// elapsed_frame.
							ptcl.frame = -late_frame;
							ptcl.init_pos = position;
							ptcl.pos.x = (ptcl.pos.y = (ptcl.pos.z = 0f));
							// Both axes share one random offset, so every quad starts square at 5
							// plus or minus up to 1.
							float size_var = this.m_rand.GetFloatSymmetry(1f);
							float scale_x = 5f + size_var;
							float scale_y = 5f + size_var;
							ptcl.scale_x = scale_x;
							ptcl.scale_y = scale_y;
						}
					}
					this.m_emit_frame += 8f;
				}
			}
		}
		this.Main(elapsed_frame);
	}

	private void Main(float elapsed_frame)
	{
		Vector3 position;
		Vector3 lossyScale;
		Vector3 base_pos;
		Quaternion rot;
		rymMatrix3x3 rot_mtx;
		// The flag says whether lossyScale must be applied to particle offsets; position only
		// receives scratch output here.
		bool trs = base.GetTRS(out base_pos, out rot, out lossyScale, out rot_mtx, out position, out position, out position);
		bool advance = elapsed_frame > 0f;
		Color real_color = this.m_plug.real_color;
		Color c = new Color();
		this.m_update_color = true;
		c.a = real_color.a;
		Vector3 base_right = new Vector3(1f, 0f, 0f);
		Vector3 base_up = new Vector3(0f, 0f, 1f);
		Vector3 size = new Vector3(1f, 1f, 1f);
		Vector2[] uvs = this.m_uvs;
		Color[] colors = this.m_colors;
		Block[] blocks = this.m_blocks;
		for (int i = 0; i < blocks.Length; i++)
		{
			Block block = blocks[i];
			if (block == null)
			{
				break;
			}
			if (block.use_count > 0)
			{
				// left_num counts live particles still to visit so the scan can stop once all have been
				// drawn.
				int left_num = block.use_count;
				for (int slot = 15; slot >= 0; slot--)
				{
					Ptcl ptcl = block.ptcls[slot];
					if (ptcl.frame != 3.402823E+38f)
					{
						// Each slot owns 4 consecutive vertices, so slot s starts at idx_top +
						// 4*s.
						int vtx_idx = block.idx_top + (slot << 2);
						float t;
						if (advance)
						{
							float step;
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
							// Past 16 frames the quad is cleared and the slot is marked free, so
							// use_count and m_active_num keep matching the live count.
							if (ptcl.frame > (float)16)
							{
								base.ClearVtx(vtx_idx);
								ptcl.frame = 3.402823E+38f;
								block.use_count--;
								this.m_active_num--;
								left_num--;
								if (left_num == 0)
								{
									break;
								}
								continue;
							}
							else
							{
								// t runs from 0 at birth to 1 at the end of the 16-frame life.
								t = ptcl.frame * 0.0625f;
							}
						}
						else
						{
							// With no time step the particle is redrawn at its current age,
							// without aging or expiring.
							t = ptcl.frame * 0.0625f;
						}
						Vector3 right = base_right;
						Vector3 up = base_up;
						float t_sq = t;
						t_sq *= t_sq;
						// Example at age 8: t = 0.5 and t_sq = 0.25, so width_rate is 0.775 and
						// height_rate is 0.875, and a scale-5 quad is 3.875 wide and 4.375 high.
						float width_rate = 1f + -0.9f * t_sq;
						float height_rate = 0.5f + 1.5f * t_sq;
						size.x = ptcl.scale_x * width_rate;
						size.y = ptcl.scale_y * height_rate;
						float red;
						float green;
						float blue;
						float seg_t = t;
						// Segments split at t 0.2 and 0.5, which are ages 3.2 and 8. Each one
						// rescales seg_t to 0..1, and the last ends at zero on all channels.
						if (seg_t < 0.2f)
						{
							seg_t *= 5f;
							red = 0.127202f * seg_t;
							green = 0.377691f * seg_t;
							blue = 0.502935f * seg_t;
						}
						else
						{
							if (seg_t < 0.5f)
							{
								seg_t = (seg_t - 0.2f) * 3.33333325f;
								red = 0.127202f + -0.127202f * seg_t;
								green = 0.377691f + -0.313112f * seg_t;
								blue = 0.502935f + -0.250489f * seg_t;
							}
							else
							{
								seg_t = (seg_t - 0.5f) * 2f;
								red = 0f;
								green = 0.064579f + -0.064579f * seg_t;
								blue = 0.252446f + -0.252446f * seg_t;
							}
						}
						c.r = real_color.r * red;
						c.g = real_color.g * green;
						c.b = real_color.b * blue;
						if (trs)
						{
							position.x = ptcl.pos.x * lossyScale.x;
							position.y = ptcl.pos.y * lossyScale.y;
							position.z = ptcl.pos.z * lossyScale.z;
						}
						else
						{
							position = ptcl.pos;
						}
						rot_mtx.GetRotate(out position, ref position);
						base.Rot2Vec(ref right, ref up, ref rot_mtx);
						position.x = position.x + base_pos.x;
						position.y = position.y + base_pos.y;
						position.z = position.z + base_pos.z;
						position.x = position.x - base_pos.x;
						position.y = position.y - base_pos.y;
						position.z = position.z - base_pos.z;
						float width = size.x * lossyScale.x;
						float height = size.y * lossyScale.y;
						// The quad's anchor is moved against its up axis by 0.8 of its current
						// height.
						float shift = -0.8f * height;
						position.x = position.x + up.x * shift;
						position.y = position.y + up.y * shift;
						position.z = position.z + up.z * shift;
						right.x = right.x * width;
						right.y = right.y * width;
						right.z = right.z * width;
						up.x = up.x * height;
						up.y = up.y * height;
						up.z = up.z * height;
						base.SetVtxPos(vtx_idx, ref position, ref right, ref up);
						rymFXParticle2Base.SetVtxColor(colors, vtx_idx, ref c);
						left_num--;
						if (left_num == 0)
						{
							break;
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Per-slot state; frame holds the age and doubles as the free marker.
	/// </summary>
	private class Ptcl
	{
		public Vector3 pos;
		public Vector3 init_pos;
		public float scale_x;
		public float scale_y;
		public float frame = 3.402823E+38f;
	}

	/// <summary>
	/// use_count lets Main skip an empty block and stop scanning once every live slot in it has
	/// been visited.
	/// </summary>
	private class Block
	{
		public int use_count;
		public int idx_top;
		public Ptcl[] ptcls = new Ptcl[16];

		public Block(int idx)
		{
			this.idx_top = idx;
			for (int i = 0; i < 16; i++)
			{
				this.ptcls[i] = new Ptcl();
			}
		}
	}
}
}
