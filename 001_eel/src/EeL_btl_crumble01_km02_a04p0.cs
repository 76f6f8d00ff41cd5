/*
 * Emits and animates a pool of tinted, fading quads for one effect part. Impl counts down the emit
 * timer and seeds up to two particles per 2-frame burst into two 16-slot blocks. Calc then ages,
 * moves, resizes and fades each live particle and writes its vertices, and Update pushes positions
 * and UVs into the mesh. Spawn points fill a flat ellipse whose Z spread is widest at its centre.
 * Over their life, particles slow to a stop, shrink and regrow, and fade in and then out.
 */
using UnityEngine;
using rhyme;

namespace eel
{

internal class EeL_btl_crumble01_km02_a04p0 : rymFXParticle2Base
{
	/// <summary>
	/// Two blocks of 16 give 32 slots.
	/// </summary>
	private Block[] m_blocks = new Block[2];

	/// <summary>
	/// frame is float.MaxValue for a free slot, negative for a late spawn awaiting its first step,
	/// and otherwise the age in frames.
	/// </summary>
	private class Ptcl
	{
	public	Vector3	pos,			// ローカル座標
		init_pos;		// 最初の座標
	public	float	frame = float.MaxValue,
		life;
	public	Vector3	speed;			// 毎秒の速度
	public	Quaternion rot;
	public	float	scale_x,
		scale_y;
	/// <summary>
	/// Random bits; bits 16 and 17 pick U and V mirroring.
	/// </summary>
	public	uint	unique;
	};

	private class Block
	{
	public	int use_count;
	public	int idx_top;

	public	Ptcl[]	ptcls = new Ptcl[16];

		public Block(int idx)
		{
			idx_top = idx;
			for(int i=0;i<16;i++)
				ptcls[i] = new Ptcl();
		}
	};

	public EeL_btl_crumble01_km02_a04p0() : base(0)
	{
	}

	public override void Init()
	{
		m_max_ptcl_num = 30;

		Vector2[] uvs = new Vector2[4]{
			new Vector2(),
			new Vector2(),
			new Vector2(),
			new Vector2()};

		// 32 quads, tinted by fixed RGB factors on the plug colour; Calc reapplies the same
		// factors every frame.
		InitMesh(32, new Color(0.502935f, 0.502935f, 0.491194f, 1.0f) * m_plug.real_color, uvs);

		for(int i=0;i<2;i++)
		{
			// Block i starts at vertex i*64 (16 quads of 4 vertices), so block 1 covers vertices
			// 64-127.
			m_blocks[i] = new Block(i * 64);
		}
	}

	public override void Update(Camera camera, float elapsed_frame)
	{
		Impl(elapsed_frame, m_fx.GetCurFrame(), true);

		m_mesh.vertices = m_verts;
		m_mesh.uv = m_uvs;
	}

	void Impl(float elapsed_frame, float cur_frame, bool enable_skip)
	{
		float	plug_frame = (cur_frame - m_plug.start);
		bool	enable = m_plug.IsEnable(cur_frame);

		if(enable && CanEmit())
		{
			// 発生をエミュレート
			m_emit_frame -= elapsed_frame;

			// Countdown emitter: each pass of the while loop is one burst of two and adds 2
			// frames, so large steps produce catch-up bursts.
			if(m_emit_frame <= 0.0f)
			{
				Vector3	pos = m_plug.transform.position;

				while(m_emit_frame <= 0.0f)
				{
					float	over_frame = plug_frame;

					float	progress = over_frame / m_plug.frame_num;

					int	r = 2;

					float	emit_elapsed = -m_emit_frame;

					for(; r > 0; r--)
					{

						// Life is drawn around 45 frames per particle; a burst that is already
						// later than that life skips the particle.
						float	hoge_time = 45.0f + m_rand.GetFloatSymmetry(15.0f);
						if(emit_elapsed <= hoge_time)
						{
						Ptcl	ptcl = null;	

							int find_x = m_find_x;
							int find_y = m_find_y;

							// Searches at most 32 slots from the saved cursor, wrapping between
							// the two blocks. The cursor stored afterwards points at slot 0 of the
							// block after the last one searched.
							for(int i=32;i>0;)
							{
								Block	block = m_blocks[find_y];

								for(;find_x < 16;find_x++, i--)
								{
									if(block.ptcls[find_x].frame == float.MaxValue)
									{
										ptcl = block.ptcls[find_x];
										block.use_count++;
										m_active_num++;
										m_find_x = find_x + 1;
										m_find_y = find_y;
										i = 0;
										break;
									}
								}

								find_x = 0;

								if(++find_y >= 2)
									find_y = 0;
							}

							m_find_x = find_x;
							m_find_y = find_y;

							if(ptcl == null)
								continue;

							ptcl.life = hoge_time;
							// A negative frame holds the lateness; Calc's first step converts it
							// to the age.
							ptcl.frame = -emit_elapsed;
							ptcl.init_pos = pos;

							float	px, py;
							// A random angle and radius place the point inside an ellipse with
							// half-widths 0.10 in X and 0.75 in Y. Taking the square root of the
							// radius factor spreads points outward instead of crowding them at the
							// centre.
							rymSinCos.Get(m_rand.GetFloat(3.1415926535897932384626433832795f), out px, out py);

							float	xx = rymUtil.FastSqrt(m_rand.GetFloat());

							ptcl.pos.x = 0.10f * xx * px;
							ptcl.pos.y = 0.75f * xx * py;

							// The radius factor is mapped to 0..pi/2 so that its cosine is 1 at
							// the centre and 0 at the rim.
							xx *= 3.1415926535897932384626433832795f * 0.5f;
			
							float	sin, cos;
							rymSinCos.Get(xx, out sin, out cos);

							// The signed magnitude 1 - u^2 leans toward plus or minus 1, so points
							// gather near the two outer faces rather than the mid-plane.
							xx = m_rand.GetFloatSymmetry();
							if(xx >= 0.0f)
								xx = (1.0f - xx * xx);
							else
								xx = (-1.0f + xx * xx);

							// The Z limit is 2*sqrt(cos). A radius factor of 0.5 gives cos(pi/4) ≈
							// 0.707 and a limit of about 1.68, shrinking to 0 at the rim.
							ptcl.pos.z = 2.0f * xx * rymUtil.FastSqrt(cos);

							// Spin around Z is pi/2 offset by a symmetric random amount of up to
							// 1.5*pi.
							float	angle_z = (3.1415926535897932384626433832795f * 0.5f) + m_rand.GetFloatSymmetry(3.1415926535897932384626433832795f * 1.5f);

							rymUtil.QuaternionZXY(out ptcl.rot, angle_z, 0.0f, 0.0f);

							// Particles fly outward from the spawn offset, with the direction then
							// jittered by up to 30 degrees per axis; an offset of exactly zero
							// leaves speed at zero.
							ptcl.speed = ptcl.pos;
							ptcl.speed.Normalize();
			
							rymUtil.RotateZXY(ref ptcl.speed,
								m_rand.GetFloatSymmetry(30.0f / 180.0f * 3.1415926535897932384626433832795f),
								m_rand.GetFloatSymmetry(30.0f / 180.0f * 3.1415926535897932384626433832795f),
								m_rand.GetFloatSymmetry(30.0f / 180.0f * 3.1415926535897932384626433832795f));

							float	inital_scale_x, inital_scale_y;

							// One random value feeds both axes, which keeps width and height
							// equal.
							float	xxx = m_rand.GetFloatSymmetry(0.25f);
							inital_scale_x = 1.0f + xxx;
							inital_scale_y = 1.0f + xxx;

							ptcl.scale_x = inital_scale_x;
							ptcl.scale_y = inital_scale_y;
							ptcl.unique = m_rand.GetUIntMax();
						}
					}

					// One burst per 2 frames.
					m_emit_frame += 2.0f;
				}
			}
		}

		Calc(elapsed_frame);
	}

	void Calc(float elapsed_frame)
	{

		Vector3	plug_pos, plug_scale, v0, v1, v2, v3;
		Quaternion plug_rot;
		rymMatrix3x3 plug_mtx;

		bool	enable_trs = GetTRS(out plug_pos, out plug_rot, out plug_scale, out plug_mtx, out v0, out v1, out v2);

		bool enable_step = elapsed_frame > 0.0f;

		Vector2	base_uv = new Vector2(0.0f, 0.0f);
		Vector2 uv_size = new Vector2(1.0f, 1.0f);

		Vector2	uv0 = new Vector2(),
			uv1 = new Vector2();

		Color myCol = m_plug.real_color;

		Color col = new Color();
		// RGB is the plug colour times the fixed tint; alpha is filled in per particle below.
		m_update_color = true;
		col.r = myCol.r * 0.502935f;
		col.g = myCol.g * 0.502935f;
		col.b = myCol.b * 0.491194f;

		bool update_color = m_plug.update_color | m_update_color;

		Quaternion	rot;
		rot = new Quaternion();

		Vector3	scale = new Vector3(1.0f, 1.0f, 1.0f);

		Vector2[]	uvs = m_uvs;
		Color[]	colors = m_colors;

		foreach(Block block in m_blocks)
		{
			if(block == null)
				break;

			if(block.use_count <= 0)
				continue;

			// count lets the descending scan stop once every live particle in the block has been
			// visited.
			int	count = block.use_count;
			for(int i=16-1;i >= 0;i--)
			{
				Ptcl	ptcl = block.ptcls[i];

				if(ptcl.frame == float.MaxValue)
					continue;

				// Slot i of a block uses four vertices starting at idx_top + 4*i.
				int	vertex_id = block.idx_top + (i << 2);

				float	hoge_time, hoge_time_r, scale_value;
				if(enable_step)
				{
					float	add = elapsed_frame;
					// The first step turns a negative frame into the age and moves the particle by
					// that lateness; later steps add elapsed_frame.
					if(ptcl.frame >= 0.0f)
						ptcl.frame += add;
					else
						ptcl.frame = (add = -ptcl.frame);

					// An expired particle clears its quad and frees its slot, with both counters
					// updated.
					if(ptcl.frame > ptcl.life)
					{
						ClearVtx(vertex_id);
						ptcl.frame = float.MaxValue;
						block.use_count--;
						m_active_num--;
						if(--count == 0)
							break;
						continue;
					}

					hoge_time_r = ptcl.frame;
					hoge_time = hoge_time_r / ptcl.life;

					{
						float	x;
						x = hoge_time;
						// Ease-out: 2t - t^2 rises from 0 to 1, so the step factor 0.04*(1 - x)
						// equals 0.04*(1-t)^2. At t = 0.5 it is 0.01 per frame, and it reaches 0
						// at the end of life.
						x = (-x * (x - 2.0f));
						add *= (0.0400f + (-0.0400f) * x);
					}

					ptcl.pos.x += ptcl.speed.x * add;
					ptcl.pos.y += ptcl.speed.y * add;
					ptcl.pos.z += ptcl.speed.z * add;
				}
				else
				{
					hoge_time_r = ptcl.frame;
					hoge_time = hoge_time_r / ptcl.life;
				}

				rot = ptcl.rot;

				{

				scale_value = hoge_time;

				float	scale_a0, scale_a1;

				{
				float	xx = scale_value;
				// Size dips from 1 to 0.5 over the first tenth of life, then climbs back linearly.
				// 1.111111 ≈ 1/0.9, so t = 1 returns to about 1; for example, t = 0.55 gives 0.75.
				if(xx < 0.1f)
				{
					xx *= 10.0f;
					scale_a0 = 1.0f + (-0.5f) * xx;
					scale_a1 = 1.0f + (-0.5f) * xx;
				}
				else
				{
					xx = (xx - 0.1f) * 1.111111f;
					scale_a0 = 0.50f + 0.5f * xx;
					scale_a1 = 0.50f + 0.5f * xx;
				}
				}

				scale.x = ptcl.scale_x * scale_a0;
				scale.y = ptcl.scale_y * scale_a1;
				}


				float	num;
				{
				float	xx = scale_value;
				// Alpha fades in over the first 20% of life and out over the rest: t = 0.1 gives
				// 0.5, t = 0.6 gives 1 - 0.4*1.25 = 0.5, and t = 1 gives 0.
				if(xx < 0.2f)
				{
					xx *= 5.0f;
					num = xx;
				}
				else
				{
					xx = (xx - 0.2f) * 1.25f;
					num = (1.0f - xx);
				}

				// col is shared across particles, so its alpha is rewritten for each particle
				// before the vertex write.
				col.a = myCol.a * num;
				}

				// UV


				if((ptcl.unique & 65536U) == 0)
				{
					// Bit 16 clear swaps the U ends to mirror the quad horizontally, and bit 17
					// does the same for V. The whole texture is used, with no flip-book.
					uv0.x = uv_size.x;
					uv1.x = base_uv.x;
				}
				else
				{
					uv0.x = base_uv.x;
					uv1.x = uv_size.x;
				}

				if((ptcl.unique & 131072U) == 0)
				{
					uv0.y = uv_size.y;
					uv1.y = base_uv.y;
				}
				else
				{
					uv0.y = base_uv.y;
					uv1.y = uv_size.y;
				}

				// The offset is scaled by plug scale when GetTRS supplied transform data, then
				// rotated by the plug matrix.
				if(enable_trs)
				{
					v1.x = ptcl.pos.x * plug_scale.x;
					v1.y = ptcl.pos.y * plug_scale.y;
					v1.z = ptcl.pos.z * plug_scale.z;
				}
				else
					v1 = ptcl.pos;

				plug_mtx.GetRotate(out v1, ref v1);

				v1.x += plug_pos.x;
				v1.y += plug_pos.y;
				v1.z += plug_pos.z;

				// v2 and v3 come from the particle's rotation and are scaled below by size times
				// plug scale.
				Rot2VecBB(out v2, out v3, ref rot);

				// Adding and then subtracting plug_pos cancels out, leaving v1 relative to the
				// plug position.
				v1.x -= plug_pos.x;
				v1.y -= plug_pos.y;
				v1.z -= plug_pos.z;

				float	mul_x = scale.x * plug_scale.x,
					mul_y = scale.y * plug_scale.y;

				v2.x *= mul_x;
				v2.y *= mul_x;
				v2.z *= mul_x;
	
				v3.x *= mul_y;
				v3.y *= mul_y;
				v3.z *= mul_y;

				// 頂点書き込み

				SetVtxPos(vertex_id, ref v1, ref v2, ref v3);

				SetVtxUV(uvs, vertex_id, ref uv0, ref uv1);

				if(update_color)
				{
					SetVtxColor(colors, vertex_id, ref col);
				}
				else
				{
					SetVtxAlpha(colors, vertex_id, ref col);
				}

				if(--count == 0)
					break;
			}
		}

	}
}

}
