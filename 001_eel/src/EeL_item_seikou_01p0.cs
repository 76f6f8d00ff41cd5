/*
 * Runs a one-block pool of 16 quads, emits a particle about every 25 frames with a random offset
 * and size, and ages each one over 30 frames. Update calls Update_01, which spends m_emit_frame on
 * emission and then has UpdateVertex age, retire and redraw the live quads before the vertices go
 * to the mesh. Size, red and green follow age, while blue and alpha stay at the effect colour.
 */
using UnityEngine;
using rhyme;

namespace eel
{
internal class EeL_item_seikou_01p0 : rymFXParticle2Base
{
	const int COUNT_X = 16, COUNT_Y = 1;	// slots per block, blocks
	const float ParticleNoUse = float.MaxValue;	// free slot
	/// <summary>
	/// frame is ParticleNoUse while the slot is free, minus the emission lag just after emission,
	/// and the age in frames afterwards. scale_x and scale_y hold the particle's base size.
	/// </summary>
	class Ptcl
	{
		public Vector3	pos;
		public Vector3	init_pos;

		public float	scale_x, scale_y;
		public float	frame = ParticleNoUse;
	};
	class Block
	{
		public int use_count;
		public int idx_top;
		public Ptcl[] ptcls = new Ptcl[COUNT_X];
		public Block(int idx)
		{
			idx_top = idx;
			for (int i = 0; i < COUNT_X; i++)
				ptcls[i] = new Ptcl();
		}
	};
	Block[]	m_blocks = new Block[1];

	public EeL_item_seikou_01p0():base(2)
	{ }

	public override void Init()
	{
		m_max_ptcl_num = 1;

		Vector2[] uvs = new Vector2[]
		{
			new Vector2(0, 0),
			new Vector2(1, 0),
			new Vector2(0, 1),
			new Vector2(1, 1),
		};

		InitMesh(16, Color.white * m_plug.real_color, uvs);

		for (int i = 0; i < m_blocks.Length; i++)
			m_blocks[i] = new Block(i * COUNT_X * 4);
	}

	public override void Update(Camera camera, float elapsed_frame)
	{
		Update_01(elapsed_frame, m_fx.GetCurFrame(), true);
		m_mesh.vertices = m_verts;
	}

	void Update_01(float elapsed_frame, float cur_frame, bool enable_skip)
	{
		float spending	= cur_frame - m_plug.start;
		bool enable		= m_plug.IsEnable(cur_frame);

		if (enable && CanEmit())
		{
			m_emit_frame -= elapsed_frame;
			if (m_emit_frame <= 0)
			{
				Vector3 init_pos = m_plug.transform.position;

				while (m_emit_frame <= 0)
				{
					float elapsed = spending;
					float t = elapsed / m_plug.frame_num;

					float tm = -m_emit_frame;

					// An emission more than 30 frames late is skipped, since its first update
					// would already retire it, but the timer still advances.
					if (tm <= 30)
					{
						Ptcl ptcl = null;

						int i = m_find_x, j = m_find_y;

						// Takes the first free slot found from the cursor onwards. If all 16 are
						// live, ptcl stays null and this emission is dropped.
						for (int k = COUNT_X * COUNT_Y; k > 0; )
						{
							Block block = m_blocks[j];
							for (; i < COUNT_X; i++, k--)
							{
								if (block.ptcls[i].frame == ParticleNoUse)
								{
									ptcl = block.ptcls[i];
									block.use_count++;
									m_active_num++;
									m_find_x = i + 1;
									m_find_y = j;
									k = 0;
									break;
								}
							}
							i = 0;
							if (++j >= COUNT_Y)
								j = 0;
						}

						m_find_x = i;
						m_find_y = j;

						if (ptcl != null)
						{
							ptcl.frame = -tm;
							ptcl.init_pos = init_pos;
							// Position and base size come from m_rand, and both scale fields share
							// a single draw.
							ptcl.pos.x = m_rand.GetFloatSymmetry(128);
							ptcl.pos.y = m_rand.GetFloatSymmetry(56);
							ptcl.pos.z = 0;
							ptcl.scale_x = ptcl.scale_y = (96.0f + m_rand.GetFloatSymmetry(32));
						}
					}

					// The next emission comes 25 frames plus GetFloatSymmetry(5) later, clamped to
					// at least 1 so every pass of the while loop moves the timer forward.
					float span = 25 + m_rand.GetFloatSymmetry(5);
					m_emit_frame += (span < 1) ? 1 : span;
				}
			}
		}

		UpdateVertex(elapsed_frame);
	}

	void UpdateVertex(float elapsed_frame)
	{
		Vector3 eff_pos, eff_scl;
		Vector3 work_pos, work_right, work_top;
		Quaternion eff_rot;
		rymMatrix3x3 eff_mat;
		bool trs = GetTRS(out eff_pos, out eff_rot, out eff_scl, out eff_mat, out work_pos, out work_right, out work_top);

		var add_frame = (elapsed_frame > 0);

		var eff_col = m_plug.real_color;
		var col = new Color();
		col.b = eff_col.b;
		col.a = eff_col.a;
		m_update_color = true;

		var right = Vector3.zero;
		var top = Vector3.zero;
		{
			var rot = rymFXObject._cam_rot * Quaternion.identity;
			Rot2Vec(out right, out top, ref rot);
		};

		var vscl = new Vector3(1, 1, 1);

		Vector2[] uvs	= m_uvs;
		Color[] cols	= m_colors;

		foreach (Block block in m_blocks)
		{
			if (block == null) break;
			if (block.use_count <= 0) continue;
			int use_count = block.use_count;

			for (int i = COUNT_X - 1; i >= 0; i--)
			{
				var ptcl = block.ptcls[i];
				if (ptcl.frame == ParticleNoUse) continue;
				int vi = block.idx_top + (i * 4);

				//--- frame
				float t;
				float frame;
				if (add_frame)
				{
					// The first update after emission turns the negative lag into the starting
					// age, so frame -3 becomes 3. Later updates add elapsed_frame.
					if (ptcl.frame >= 0)
					{
						float dt = elapsed_frame;
						ptcl.frame += dt;
					}
					else
					{
						float dt = -ptcl.frame;
						ptcl.frame = dt;
					}

					if (ptcl.frame > 30)
					{
						ClearVtx(vi);

						ptcl.frame = ParticleNoUse;
						block.use_count--;

						m_active_num--;
						if (--use_count == 0) break;
						continue;
					}
					frame = ptcl.frame;

					t = frame * (1.0f / 30);
				}
				else
				{
					frame = ptcl.frame;

					t = frame * (1.0f / 30);
				}

				Vector3 pos;
				Vector3 right_c = right;
				Vector3 top_c = top;

				//--- scale
				var scl = vscl;
				{
					float  w,h;
					{
						float t2 = t;
						// Size eases out from 0.2 to 1 over the first quarter of life, then eases
						// down to 0 by t = 1. At t = 0.625, t2 becomes 0.5, the ease 0.75 and w
						// 0.25.
						if (t2 < 0.25f)
						{
							t2 *= 4;
							t2 = -t2 * (t2 - 2);
							w = 0.2f + 0.8f * t2;
							h = 0.2f + 0.8f * t2;
						}
						else
						{
							t2 = (t2 - 0.25f) * 1.333333f;
							t2 = -t2 * (t2 - 2);
							w = 1.0f - t2;
							h = 1.0f - t2;
						}
					}
					scl.x = ptcl.scale_x * w;
					scl.y = ptcl.scale_y * h;
				}

				{
					float r, g;
					float t2 = t;
					// By t = 0.2, red climbs from about 0.50 to 1 and green from about 0.75 to 1.
					// At t = 1, red has dropped to about 0.25 and green is back to about 0.75.
					if (t2 < 0.2f)
					{
						t2 *= 5;
						r = 0.50293500f + 0.49706500f * t2;
						g = 0.753425f + 0.246575f * t2;
					}
					else
					{
						t2 = (t2 - 0.2f) * 1.25f;
						r = 1.0f + -0.747554f * t2;
						g = 1.0f + -0.246575f * t2;
					}
					col.r = eff_col.r * r;
					col.g = eff_col.g * g;
				}

				if (trs)
				{
					pos.x = ptcl.pos.x * eff_scl.x;
					pos.y = ptcl.pos.y * eff_scl.y;
					pos.z = ptcl.pos.z * eff_scl.z;
				}
				else
				{
					pos = ptcl.pos;
				}
				// The random offset is scaled by the effect scale when GetTRS returns true, then
				// rotated by eff_mat before the quad is built there.
				eff_mat.GetRotate(out pos, ref pos);

				pos.x += eff_pos.x;
				pos.y += eff_pos.y;
				pos.z += eff_pos.z;

				pos.x -= eff_pos.x;
				pos.y -= eff_pos.y;
				pos.z -= eff_pos.z;

				float sclw = scl.x * eff_scl.x;
				float sclh = scl.y * eff_scl.y;

				right_c.x *= sclw;
				right_c.y *= sclw;
				right_c.z *= sclw;

				top_c.x *= sclh;
				top_c.y *= sclh;
				top_c.z *= sclh;

				SetVtxPos(vi, ref pos, ref right_c, ref top_c);
				rymFXParticle2Base.SetVtxColor(cols, vi, ref col);

				if (--use_count == 0) break;
			}
		}
	}
};

} // namespace eel
