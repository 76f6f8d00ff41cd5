/*
 * Drives a particle effect whose particles each grow in from a larger, transparent, rotated quad
 * to a fixed-size opaque one. Init builds a 16-quad mesh and one block of 16 particle slots. Each
 * Update runs UpdateMain, which may emit into a free slot and then calls UpdateParticle to age
 * each live particle and rewrite its quad. The new vertex positions and UVs are then pushed to the
 * mesh. A slot's frame equal to float.MaxValue marks it free, and a per-block use count lets loops
 * stop early.
 */
using UnityEngine;
using rhyme;

//========================================================================================
namespace eel {
//----------------------------------------------------------------------------------------
internal class EeL_btl_warning_01p1 : rymFXParticle2Base {
//========================================================================================

//********************************************************
private Block[] m_blocks = new Block[1];

//********************************************************
public
EeL_btl_warning_01p1() : base(2)
{
}

//********************************************************
public override void
Init()
{
	const int q_num = 14;

	m_max_ptcl_num = q_num;

	Vector2[] uvs =
	{
		new Vector2(),
		new Vector2(),
		new Vector2(),
		new Vector2(),
	};

	InitMesh(16, new Color(1, 1, 1, 1) * m_plug.real_color, uvs );

	for(int i_block = 0; i_block < 1; ++i_block)
	{
		// Shifting by 6 gives each block a 64-vertex range, which is 16 quads of 4 vertices; with
		// one block the range starts at 0.
		m_blocks[i_block] = new Block(i_block << 6);
	}
}

//********************************************************
public override void
Update(Camera camera, float elapsed_frame)
{
	 UpdateMain(elapsed_frame, m_fx.GetCurFrame(), true);

	 m_mesh.vertices = m_verts;
	 m_mesh.uv = m_uvs;
}

//********************************************************
private void
UpdateMain(float elapsed_frame, float cur_frame, bool enable_skip)
{
	float rel_frame = cur_frame - m_plug.start;

	bool active = m_plug.IsEnable(cur_frame);

	if(active && CanEmit())
	{
		// The emit timer counts down by elapsed frames and is pushed up by 10 per pass of the loop
		// below, so a long frame can cover several overdue emission ticks.
		m_emit_frame -= elapsed_frame;

		if(m_emit_frame <= 0)
		{
			const int num = 16;

			Vector3 emit_pos = m_plug.transform.position;

			for(; m_emit_frame <= 0; m_emit_frame += 10)
			{
				float frame = rel_frame;
				float t = frame / m_plug.frame_num;
				// ef is how many frames overdue this tick is; ticks more than 140 frames late, a
				// full particle life, are skipped.
				float ef = -m_emit_frame;
				if( ef <= 140 )
				if(m_emit_count < 1)
				{
					++m_emit_count;

					Ptcl p = null;

					int find_x = m_find_x;

					int block_idx = m_find_y;

					// temp counts slots still to check, so the search stops after one full pass.
					// It starts at the stored cursor and wraps across blocks.
					for(int temp = num;temp > 0;)
					{
						Block block = m_blocks[block_idx];

						for(; find_x < num;++find_x, --temp)
						if(block.ptcls[find_x].frame == float.MaxValue)
						{
							p = block.ptcls[find_x];

							++block.use_count;

							++m_active_num;

							m_find_x = find_x + 1;

							m_find_y = block_idx;

							temp = 0;

							break;
						}

						// The next block is scanned from its first slot.
						find_x = 0;

						if(++block_idx >= 1)
						{
							block_idx = 0;
						}
					}

					m_find_x = find_x;
					m_find_y = block_idx;

					if(p == null) continue;

					// A negative frame marks a new particle; its first UpdateParticle call turns
					// it into the overdue age ef.
					p.frame = -ef;

					p.init_pos = emit_pos;

					p.pos.x = p.pos.y = p.pos.z = 0;
				}
			}
		}
	}

	UpdateParticle(elapsed_frame);
}

//********************************************************
private void
UpdateParticle(float elapsed_frame)
{
	Vector3 trans;
	Vector3 scale;
	Vector3 center;
	Quaternion rot_quat;
	rymMatrix3x3 rot_mat;
	Vector3 normal;
	Vector3 tangent;

	bool local = GetTRS(out trans, out rot_quat, out scale, out rot_mat, out center, out normal, out tangent);

	bool update_time = elapsed_frame > 0;

	Vector2 uv_0 = new Vector2( 0.0f, 0.0f );
	Vector2 uv_1 = new Vector2( 1.0f, 1.0f );
	Vector2 uv_t = new Vector2(), uv_b = new Vector2();

	Color emit_color = m_plug.real_color;
	Color c = new Color();
	 m_update_color=true;
	c.r = emit_color.r;
	c.g = emit_color.g;
	c.b = emit_color.b;

	bool update_vtx_color = m_plug.update_color || m_update_color;

	Quaternion q = new Quaternion();
	Vector3 S = new Vector3(1,1,1);

	var uvs = m_uvs;
	var colors = m_colors;

	for(int i_block = 0, num_block = m_blocks.Length; i_block < num_block; ++i_block )
	{
		Block block = m_blocks[i_block];

		if(block == null) break;

		if(block.use_count == 0) continue;

		int use_num = block.use_count;

		// Walking down from slot 15 with use_num counting live particles lets the loop break once
		// every used slot has been seen.
		for(int i_ptcl = 15; i_ptcl >= 0; --i_ptcl)
		{
			Ptcl p = block.ptcls[i_ptcl];


			if(p.frame == float.MaxValue) continue;


			int i_vtx = block.idx_top + (i_ptcl << 2);

			float t;
			
			if(update_time)
			{
				if(p.frame >= 0)
				{
					t = elapsed_frame;
					p.frame += t;
				}
				else
				{
					t = -p.frame;
					p.frame = t;
				}
				// Past 140 frames the quad is cleared and the slot freed for reuse.
				if(p.frame > 140)
				{
					ClearVtx(i_vtx);
					p.frame = float.MaxValue;
					--block.use_count;
					--m_active_num;
					if(--use_num == 0) break;
					continue;
				}
				t = p.frame;
			}
			else
			{
				t = p.frame;
			}

			// 0.007143 is about 1/140, mapping the life onto t in 0..1.
			t *= 0.007143f;

			// progress through the opening tenth of the life, then held at 1
			float phase = t < 0.1f ? t * 10f : 1f;

			float angle = -Mathf.PI * phase;

			rymUtil.QuaternionZXY(out q, angle, 0, 0);

			float bs = phase;
			// Example: at frame 7, t is about 0.05 and phase 0.5. The angle is -PI/2 and the size
			// factor is 2.5, so S is 625 by 156.25 and alpha is half. From frame 14 on, the size
			// factor is 1, S is 250 by 62.5 and alpha is full.
			float size_1 = 4f + -3f * bs;
			float size_2 = 4f + -3f * bs;
			float size_3 = 4f + -3f * bs;

			S.x = 250 * size_1;
			S.y = 62.5f * size_2;

			float alpha = phase;

			c.a = emit_color.a * alpha;

			uv_t.x = uv_0.x; 
			uv_b.x = uv_1.x; 
			uv_t.y = uv_0.y; 
			uv_b.y = uv_1.y;

			if(local)
			{
				// In local mode the particle offset is scaled by the emitter scale before
				// rotation; the other branch rotates it unscaled.
				center.x = p.pos.x * scale.x;
				center.y = p.pos.y * scale.y;
				center.z = p.pos.z * scale.z;
	
				rot_mat.GetRotate(out center, ref center);
	
				// Combines the particle's own spin with the emitter rotation, so Rot2Vec yields
				// the quad's axes in emitter orientation.
				rymUtil.QuaternionMul(ref q, ref rot_quat );
	
				center.x += trans.x;
				center.y += trans.y;
				center.z += trans.z;
	
				Rot2Vec(out normal, out tangent, ref q );
	
				center.x -= trans.x;
				center.y -= trans.y;
				center.z -= trans.z;
	
				// The quad's half-axes are sized by both the animated size S and the emitter
				// scale.
				float global_sx = S.x * scale.x;
				float global_sy = S.y * scale.y;
				normal.x *= global_sx;
				normal.y *= global_sx;
				normal.z *= global_sx;
	
				tangent.x *= global_sy;
				tangent.y *= global_sy;
				tangent.z *= global_sy;
	
				SetVtxPos(i_vtx, ref center, ref normal, ref tangent );

				// The UV rectangle turns with the same angle as the quad.
				SetVtxUVRot(uvs, i_vtx, -(Mathf.PI * phase), ref uv_t, ref uv_b );

				if(update_vtx_color)
				{
					SetVtxColor(colors, i_vtx, ref c );
				}
				else
				{
					SetVtxAlpha(colors, i_vtx, ref c );
				}
			}
			else
			{
				center = p.pos;

				rot_mat.GetRotate(out center, ref center);

				rymUtil.QuaternionMul(ref q, ref rot_quat );
	
				center.x += trans.x;
				center.y += trans.y;
				center.z += trans.z;
	
				Rot2Vec(out normal, out tangent, ref q );
	
				center.x -= trans.x;
				center.y -= trans.y;
				center.z -= trans.z;
	
				float global_sx = S.x * scale.x;
				float global_sy = S.y * scale.y;
				normal.x *= global_sx;
				normal.y *= global_sx;
				normal.z *= global_sx;
	
				tangent.x *= global_sy;
				tangent.y *= global_sy;
				tangent.z *= global_sy;
				SetVtxPos(i_vtx, ref center, ref normal, ref tangent );

				SetVtxUVRot(uvs, i_vtx, -(Mathf.PI * phase), ref uv_t, ref uv_b );

				if(update_vtx_color)
				{
					SetVtxColor(colors, i_vtx, ref c );
				}
				else
				{
					SetVtxAlpha(colors, i_vtx, ref c );
				}
			}

			if(--use_num == 0) break;
		}
	}
}

//====================================================

//****************************************************
private class
Ptcl
{
	/// <summary>
	/// float.MaxValue means the slot is free.
	/// </summary>
	public float frame = float.MaxValue;
	public Vector3 pos;
	/// <summary>
	/// Holds the emitter position at the moment of emission.
	/// </summary>
	public Vector3 init_pos;
}

//****************************************************
// BLOCK
//****************************************************
private class
Block
{
	/// <summary>
	/// Counts live particles in this block, letting UpdateParticle skip empty blocks and stop
	/// early.
	/// </summary>
	public int use_count = 0;

	/// <summary>
	/// First vertex index of this block's quads; particle i uses the 4 vertices from idx_top + i *
	/// 4.
	/// </summary>
	public int idx_top;

	public Ptcl[] ptcls;

	public
	Block(int idx)
	{
		idx_top = idx;

		ptcls = new Ptcl[ 16 ];

		for(int i = 0;i < 16;++i)
		{
			ptcls[i] = new Ptcl();
		}
	}
}
}}
