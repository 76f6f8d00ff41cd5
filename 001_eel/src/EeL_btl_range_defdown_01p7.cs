/*
 * Spawns one quad from the plug's position every 60 frames and, for 60 frames, slides it along a
 * fixed direction while it slows, grows to 6.5 by 4.5 and flares to a warm tint before fading to
 * black. The flow and numbers match EeL_btl_range_defdown_01p6; this class differs in its drift
 * direction and its quad axes. UpdateEntry runs the m_emit_frame countdown and claims a free slot
 * for each due particle, and Calc then ages, moves, expires and writes every live slot. Update
 * pushes m_verts to the mesh last. Slots whose frame is float.MaxValue are free, and use_count and
 * m_active_num track the rest.
 */
using rhyme;
using UnityEngine;

namespace eel;

internal class EeL_btl_range_defdown_01p7 : rymFXParticle2Base
{
	/// <summary>
	/// Per-slot state: pos is the local offset that Calc moves, speed is the drift direction set at
	/// emission, and frame is the age, where float.MaxValue means free and a negative value means
	/// emitted late by that many frames.
	/// </summary>
	private class Ptcl
	{
		public Vector3 pos;

		public Vector3 init_pos;

		public Vector3 speed;

		public float frame = float.MaxValue;
	}

	/// <summary>
	/// Sixteen slots, each owning four vertices from idx_top + slot * 4, for 64 vertices per block.
	/// </summary>
	private class Block
	{
		/// <summary>
		/// Count of live slots, used by Calc to skip an empty block and to end the slot walk early.
		/// </summary>
		public int use_count;

		public int idx_top;

		public Ptcl[] ptcls = new Ptcl[16];

		public Block(int idx)
		{
			idx_top = idx;
			for (int i = 0; i < 16; i++)
			{
				ptcls[i] = new Ptcl();
			}
		}
	}

	private Block[] m_blocks = new Block[1];

	public EeL_btl_range_defdown_01p7()
		: base(7)
	{
	}

	/// <summary>
	/// Sets up 16 quads with corner UVs and the plug colour, and gives the single block vertex
	/// offset 0.
	/// </summary>
	public override void Init()
	{
		m_max_ptcl_num = 1u;
		Vector2[] uvs = new Vector2[4]
		{
			new Vector2(0f, 0f),
			new Vector2(1f, 0f),
			new Vector2(0f, 1f),
			new Vector2(1f, 1f)
		};
		InitMesh(16, new Color(1f, 1f, 1f, 1f) * m_plug.real_color, uvs);
		for (int i = 0; i < 1; i++)
		{
			m_blocks[i] = new Block(i * 64);
		}
	}

	/// <summary>
	/// m_verts is assigned only after UpdateEntry, so the mesh gets this frame's positions.
	/// </summary>
	public override void Update(Camera camera, float elapsed_frame)
	{
		UpdateEntry(elapsed_frame, m_fx.GetCurFrame(), enable_skip: true);
		m_mesh.vertices = m_verts;
	}

	private void UpdateEntry(float elapsed_frame, float cur_frame, bool enable_skip)
	{
		bool enable = m_plug.IsEnable(cur_frame);
		// Emission needs the plug enabled at cur_frame and CanEmit; Calc runs regardless, so
		// existing particles finish their life.
		if (enable && CanEmit())
		{
			m_emit_frame -= elapsed_frame;
			// One particle is due each time the countdown drops to zero or below, and each one
			// adds 60; a particle more than 60 frames overdue is skipped instead of spawned.
			if (m_emit_frame <= 0f)
			{
				Vector3 position = m_plug.transform.position;
				while (m_emit_frame <= 0f)
				{
					float late = 0f - m_emit_frame;
					if (late <= 60f)
					{
						// First-free search: up to 16 slots from the stored m_find_x/m_find_y
						// position, wrapping over the one block; if no slot is free, nothing
						// spawns.
						Ptcl ptcl = null;
						int i = m_find_x;
						int j = m_find_y;
						int count = 16;
						while (count > 0)
						{
							Block block = m_blocks[j];
							while (i < 16)
							{
								if (block.ptcls[i].frame == float.MaxValue)
								{
									ptcl = block.ptcls[i];
									block.use_count++;
									m_active_num++;
									m_find_x = i + 1;
									m_find_y = j;
									count = 0;
									break;
								}
								i++;
								count--;
							}
							i = 0;
							if (++j >= 1)
							{
								j = 0;
							}
						}
						m_find_x = i;
						m_find_y = j;
						if (ptcl != null)
						{
							// The negative start age lets Calc catch the particle up by late
							// frames on its first advance.
							ptcl.frame = 0f - late;
							ptcl.init_pos = position;
							ptcl.pos.x = (ptcl.pos.y = (ptcl.pos.z = 0f));
							// A unit direction, the negation of axis b in Calc, so the quad moves
							// against its up axis.
							ptcl.speed.x = -0.40558f;
							ptcl.speed.y = -0.819152f;
							ptcl.speed.z = -0.40558f;
						}
					}
					m_emit_frame += 60f;
				}
			}
		}
		Calc(elapsed_frame);
	}

    private void Calc(float elapsed_frame)
    {
        bool scaled = GetTRS(out var t, out var r, out var s, out var mtx, out var vertex, out var right, out var up);
        // A zero or negative elapsed_frame freezes age and position and prevents expiry, but
        // vertices are still rewritten.
        bool flag = elapsed_frame > 0f;
        Color real_color = m_plug.real_color;
        Color color = default(Color);
        m_update_color = true;
        color.a = real_color.a;
        // a and b are perpendicular unit axes for the quad's right and up directions before
        // rotation and sizing.
        Vector3 a = new Vector3(-0.707107f, 0f, 0.707107f);
        Vector3 b = new Vector3(0.40558f, 0.819152f, 0.40558f);
        Vector3 size = new Vector3(1f, 1f, 1f);
        Color[] colors = m_colors;
        Block[] blocks = m_blocks;
        foreach (Block block in blocks)
        {
            if (block == null)
            {
                break;
            }
            if (block.use_count <= 0)
            {
                continue;
            }
            // remain counts the live slots still to visit, so the walk from slot 15 down ends at
            // the last one.
            int remain = block.use_count;
            for (int k = 15; k >= 0; k--)
            {
                Ptcl ptcl = block.ptcls[k];
                if (!(ptcl.frame == float.MaxValue))
                {
                    int idx = block.idx_top + (k << 2);
                    float rate;
                    float step;
                    float frame;
                    if (flag)
                    {
                        if (ptcl.frame >= 0f)
                        {
                            step = elapsed_frame;
                            ptcl.frame += step;
                        }
                        else
                        {
                            // For a just-emitted particle, the step is its lateness; for example,
                            // a frame of -5 becomes age 5 with a step of 5.
                            step = 0f - ptcl.frame;
                            ptcl.frame = step;
                        }
                        // After 60 frames the slot's vertices are cleared and it returns to the
                        // free pool.
                        if (ptcl.frame > 60f)
                        {
                            ClearVtx(idx);
                            ptcl.frame = float.MaxValue;
                            block.use_count--;
                            m_active_num--;
                            if (--remain == 0)
                            {
                                break;
                            }
                            continue;
                        }
                        frame = ptcl.frame;
                        rate = frame * 0.016667f;
                        float speed_rate;
                        // With m = 2 * rate, speed_rate = 0.22 * (1 - m * (2 - m)), so it is 0.22
                        // at birth and 0.055 at rate 0.25, and the particle stops from half life
                        // on.
                        float move = rate;
                        if (move < 0.5f)
                        {
                            move *= 2f;
                            move = (0f - move) * (move - 2f);
                            speed_rate = 0.22f + -0.22f * move;
                        }
                        else
                        {
                            speed_rate = 0f;
                        }
                        step = speed_rate * step;
                        ptcl.pos.x += ptcl.speed.x * step;
                        ptcl.pos.y += ptcl.speed.y * step;
                        ptcl.pos.z += ptcl.speed.z * step;
                    }
                    else
                    {
                        frame = ptcl.frame;
                        rate = frame * 0.016667f;
                    }
                    right = a;
                    up = b;
                    float width;
                    float height;
                    float grow = rate;
                    // Size eases out to full size by half life, reaching 4.875 by 3.375 at rate
                    // 0.25; size stores half of width and height.
                    if (grow < 0.5f)
                    {
                        grow *= 2f;
                        grow = (0f - grow) * (grow - 2f);
                        width = 6.5f * grow;
                        height = 4.5f * grow;
                    }
                    else
                    {
                        width = 6.5f;
                        height = 4.5f;
                    }
                    size.x = 0.5f * width;
                    size.y = 0.5f * height;
                    float red;
                    float green;
                    float blue;
                    float fade = rate;
                    // Colour rises linearly to (1, 0.753425, 0.377691) at half life and falls back
                    // to black at expiry, scaled per channel by real_color.
                    if (fade < 0.5f)
                    {
                        fade *= 2f;
                        red = fade;
                        green = 0.753425f * fade;
                        blue = 0.377691f * fade;
                    }
                    else
                    {
                        fade = (fade - 0.5f) * 2f;
                        red = 1f - fade;
                        green = 0.753425f + -0.753425f * fade;
                        blue = 0.377691f + -0.377691f * fade;
                    }
                    color.r = real_color.r * red;
                    color.g = real_color.g * green;
                    color.b = real_color.b * blue;
                    // Positions are scaled per axis by s only when GetTRS reports scaling, then
                    // rotated by mtx.
                    if (scaled)
                    {
                        vertex.x = ptcl.pos.x * s.x;
                        vertex.y = ptcl.pos.y * s.y;
                        vertex.z = ptcl.pos.z * s.z;
                    }
                    else
                    {
                        vertex = ptcl.pos;
                    }
                    mtx.GetRotate(out vertex, ref vertex);
                    Rot2Vec(ref right, ref up, ref mtx);
                    vertex.x += t.x;
                    vertex.y += t.y;
                    vertex.z += t.z;
                    vertex.x -= t.x;
                    vertex.y -= t.y;
                    vertex.z -= t.z;
                    // After Rot2Vec, the axes are stretched by half the size times the scale s.
                    float scale_x = size.x * s.x;
                    float scale_y = size.y * s.y;
                    right.x *= scale_x;
                    right.y *= scale_x;
                    right.z *= scale_x;
                    up.x *= scale_y;
                    up.y *= scale_y;
                    up.z *= scale_y;
                    SetVtxPos(idx, ref vertex, ref right, ref up);
                    rymFXParticle2Base.SetVtxColor(colors, idx, ref color);
                    if (--remain == 0)
                    {
                        break;
                    }
                }
            }
        }
    }
}
