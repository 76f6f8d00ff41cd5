/*
 * Runs a one-block pool of 16 quads that emits a particle at the effect origin every 45 frames and
 * ages each one over 45 frames. Update calls Update_01, which spends m_emit_frame on emission and
 * then has UpdateVertex age, retire and redraw the live quads before the vertices go to the mesh.
 * The quad axes are fixed vectors turned by the effect rotation rather than the camera, and only
 * colour and alpha change with age.
 */
using UnityEngine;
using rhyme;

namespace eel
{
internal class EeL_item_seikou_02p0 : rymFXParticle2Base
{
	const int COUNT_X = 16, COUNT_Y = 1;	// slots per block, blocks
	const float ParticleNoUse = float.MaxValue;	// free slot
	class Ptcl
	{
		public Vector3	pos;
		public Vector3	init_pos;
		public float frame = ParticleNoUse;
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

	public EeL_item_seikou_02p0():base(0)
	{ }

	public override void Init()
	{
		m_max_ptcl_num = 1;

		// The v coordinates stop at 0.25, so each quad samples only that band of the texture.
		Vector2[] uvs = new Vector2[]
		{
			new Vector2(0, 0),
			new Vector2(1, 0),
			new Vector2(0, 0.25f),
			new Vector2(1, 0.25f),
		};

		// Vertex colour starts as yellow times the effect colour.
		InitMesh(16, new Color(1, 1, 0, 1) * m_plug.real_color, uvs);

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

					// Emissions more than 45 frames late are skipped because their first update
					// would retire them, while the 45-frame step still applies.
					if (tm <= 45)
					{
						Ptcl ptcl = null;

						int i = m_find_x, j = m_find_y;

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
							// A negative frame marks a fresh particle, and UpdateVertex's first
							// pass turns it into an age of tm frames.
							ptcl.frame = -tm;
							ptcl.init_pos = init_pos;
							ptcl.pos.x =
							ptcl.pos.y =
							ptcl.pos.z = 0;
						}
					}

					m_emit_frame += 45;
				}
			}
		}

		UpdateVertex(elapsed_frame);
	}

	void UpdateVertex(float elapsed_frame)
	{
		var add_frame = (elapsed_frame > 0);

		Vector3 eff_pos, eff_scl;
		Vector3 work_pos, work_right, work_top;
		Quaternion eff_rot;
		rymMatrix3x3 eff_mat;
		bool trs = GetTRS(out eff_pos, out eff_rot, out eff_scl, out eff_mat, out work_pos, out work_right, out work_top);

		var eff_col = m_plug.real_color;
		var col = new Color();
		col.b = 0;
		m_update_color = true;

		// Quad axes are built once per update as 280 along x and 70 along y, scaled by the effect
		// scale and turned by eff_mat. Every particle shares them.
		var pos = new Vector3(280, 0, 0);
		var vdir = new Vector3(0, 70, 0);
		pos.x *= eff_scl.x;
		vdir.y *= eff_scl.y;
		eff_mat.GetRotate(out pos, ref pos);
		eff_mat.GetRotate(out vdir, ref vdir);

		Vector3 right = pos;
		Vector3 top = vdir;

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

					// Past 45 frames the quad is cleared, the slot freed and both live counts
					// lowered.
					if (ptcl.frame > 45)
					{
						ClearVtx(vi);

						ptcl.frame = ParticleNoUse;
						block.use_count--;

						m_active_num--;
						if (--use_count == 0) break;
						continue;
					}
					frame = ptcl.frame;

					t = frame * (1.0f / 45);
				}
				else
				{
					frame = ptcl.frame;

					t = frame * (1.0f / 45);
				}

				//--- color
				{
					float t2 = t;
					float r, g;
					// Over the life, red fades linearly from the effect red to about half of it,
					// and green from about half to 0.
					r = 1.0f + -0.4970650f * t2;
					g = 0.5029350f + -0.5029350f * t2;
					col.r = eff_col.r * r;
					col.g = eff_col.g * g;
				}

				//--- alpha
				{
					float t2 = t;
					float a;
					// Alpha ramps up over the first quarter of life, then falls linearly to 0. At
					// t = 0.625, t2 is 0.5 and alpha is 0.5.
					if (t2 < 0.25f)
					{
						t2 *= 4;
						a = t2;
					}
					else
					{
						t2 = (t2 - 0.25f) * 1.333333f;
						a = 1.0f - t2;
					}
					col.a = eff_col.a * a;
				};

				Vector3 pos2;
				if (trs)
				{
					pos2.x = ptcl.pos.x * eff_scl.x;
					pos2.y = ptcl.pos.y * eff_scl.y;
					pos2.z = ptcl.pos.z * eff_scl.z;
				}
				else
				{
					pos2 = ptcl.pos;
				}
				// ptcl.pos is zero, so pos2 stays at zero through scaling and rotation, and each
				// quad is built there with the shared axes.
				eff_mat.GetRotate(out pos2, ref pos2);

				pos2.x += eff_pos.x;
				pos2.y += eff_pos.y;
				pos2.z += eff_pos.z;

				pos2.x -= eff_pos.x;
				pos2.y -= eff_pos.y;
				pos2.z -= eff_pos.z;

				SetVtxPos(vi, ref pos2, ref right, ref top);
				rymFXParticle2Base.SetVtxColor(cols, vi, ref col);

				if (--use_count == 0) break;
			}
		}
	}
};

} // namespace eel
