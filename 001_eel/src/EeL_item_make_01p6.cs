/*
 * Runs a one-block pool of 16 quads, emits at most one particle while m_emit_count is below 1, and
 * ages each particle over 30 frames. Update calls Update_01, which spends m_emit_frame on emission
 * and then has UpdateVertex age, retire and rebuild the live quads before the vertices go to the
 * mesh. Particles stay at the effect origin, and only size and colour follow their age.
 */
using UnityEngine;
using rhyme;

namespace eel
{
internal class EeL_item_make_01p6 : rymFXParticle2Base
{
	const int COUNT_X = 16, COUNT_Y = 1;	// slots per block, blocks
	const float ParticleNoUse = float.MaxValue;	// free slot
	/// <summary>
	/// One pool slot. frame holds ParticleNoUse while the slot is free, a negative lag just after
	/// emission, and the age in frames while the particle is live.
	/// </summary>
	class Ptcl
	{
		public Vector3	pos;
		public Vector3	init_pos;
		public float	frame = ParticleNoUse;
	};
	/// <summary>
	/// use_count counts live slots so UpdateVertex can skip a block or stop early. idx_top is the
	/// block's first vertex, and each slot takes four vertices.
	/// </summary>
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

	public EeL_item_make_01p6():base(6)
	{ }

	public override void Init()
	{
		m_max_ptcl_num = 3;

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

				// Each pass handles one due emission, and tm is how many frames late it is:
				// m_emit_frame of -4 gives tm 4.
				while (m_emit_frame <= 0)
				{
					float elapsed = spending;
					float t = elapsed / m_plug.frame_num;

					float tm = -m_emit_frame;

					// Skips emissions more than 30 frames late, since their first update would
					// retire them at once. Also skips any emission after the first, because
					// m_emit_count stops at 1.
					if (!(tm > 30 || m_emit_count >= 1))
					{
						if (m_emit_count < 1) m_emit_count++;
						Ptcl ptcl = null;

						int i = m_find_x, j = m_find_y;

						// Scans all 16 slots once from the cursor and takes the first free one. On
						// a full pool, ptcl stays null and nothing is emitted.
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
							ptcl.pos.x =
							ptcl.pos.y =
							ptcl.pos.z = 0;
						}
					}

					m_emit_frame += 10;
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
		col.r = eff_col.r;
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
					// A negative frame marks a fresh particle, so its first pass sets its age to
					// the emission lag tm instead of adding elapsed_frame.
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

					// Past 30 frames the quad is cleared and the slot freed, and use_count and
					// m_active_num drop together so the pool counts stay in step.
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
					{
						float xx, yy;
						float t2 = t;
						// Ease-out curve: xx = t(2 - t) rises from 0 to 1, so the size grows from
						// 30 to 600. At t = 0.5, xx is 0.75 and the size is 0.7625 * 600 = 457.5.
						xx = -t2 * (t2 - 2);
						yy = xx;
						{
							var tmp = 0.05f + 0.95f * xx;
							xx = tmp;
						}
						{
							var tmp = 0.05f + 0.95f * yy;
							yy = tmp;
						}
						scl.x = 600 * xx;
						scl.y = 600 * yy;
					}
					{
						float t2 = t;
						float x, y;
						x = 1.0f + -0.747554f * t2;
						y = 1.0f + -0.4970650f * t2;
						col.g = eff_col.g * x;
						col.b = eff_col.b * y;
					}

					//--- alpha
					{
						float t2 = t;
						float a;
						// Alpha rises over the first tenth of life, holds at 1 until t = 0.2, then
						// falls to 0 at t = 1. At t = 0.6 it is 1 - 0.4 * 1.25 = 0.5.
						if (t2 < 0.1f)
						{
							t2 *= 10;
							a = t2;
						}
						else if (t2 < 0.2f)
						{
							t2 = (t2 - 0.1f) * 10;
							a = 1;
						}
						else
						{
							t2 = (t2 - 0.2f) * 1.25f;
							a = 1.0f - t2;
						}

						col.a = eff_col.a * a;
					};
				};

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
				eff_mat.GetRotate(out pos, ref pos);

				pos.x += eff_pos.x;
				pos.y += eff_pos.y;
				pos.z += eff_pos.z;

				pos.x -= eff_pos.x;
				pos.y -= eff_pos.y;
				pos.z -= eff_pos.z;

				// The right and top axes from the camera rotation are stretched by the curve size
				// times the effect scale before SetVtxPos builds the quad at vi.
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
