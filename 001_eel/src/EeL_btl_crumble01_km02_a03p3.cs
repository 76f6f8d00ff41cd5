/*
 * Emits and animates a pool of small textured quads for one effect part. Update calls Impl, which
 * counts down m_emit_frame and, each time the countdown crosses zero, claims up to four free slots
 * from four 16-slot blocks and seeds them. Impl then hands over to Calc, which ages every live
 * particle, moves it, shrinks it, picks a flip-book cell and writes its four vertices. Update
 * finally copies the vertex and UV arrays into the mesh. Particle state persists in m_blocks
 * between frames, and a frame value of float.MaxValue marks a slot as free.
 */
using UnityEngine;
using rhyme;

namespace eel
{

internal class EeL_btl_crumble01_km02_a03p3 : rymFXParticle2Base
{
	/// <summary>
	/// Four blocks of 16 particles give 64 slots, and each block also owns its own contiguous run
	/// of 64 vertices.
	/// </summary>
	private Block[] m_blocks = new Block[4];

	/// <summary>
	/// One pooled particle. frame doubles as the slot state: float.MaxValue means free, a negative
	/// value means it spawned that many frames late and has not been stepped yet, and any other
	/// value is its age in frames.
	/// </summary>
	private class Ptcl
	{
	public	Vector3	pos,			// ローカル座標
		init_pos;		// 最初の座標
	public	float	frame = float.MaxValue,
		life;
	/// <summary>
	/// Holds a unit direction from spawn; Calc multiplies it by 0.04 per elapsed frame to move pos.
	/// </summary>
	public	Vector3	speed;			// 毎秒の速度
	public	Quaternion rot;
	public	float	scale_x,
		scale_y;
	/// <summary>
	/// Random bits from GetUIntMax. Bit 16 and bit 17 choose horizontal and vertical UV mirroring.
	/// </summary>
	public	uint	unique;
	/// <summary>
	/// Drift vectors fixed at spawn in the emitter's rotated frame, and scaled when needed. The fv0
	/// term grows linearly with age, and the fv1 term grows with age*(age+1)/2.
	/// </summary>
	public	Vector3	fv0,
		fv1;
	};

	/// <summary>
	/// Lower-left corners of the cells in a 4x4 flip-book sheet, read from the top row down and
	/// left to right; Calc indexes it from 0 to 15 by age.
	/// </summary>
	private static UnityEngine.Vector2[] ms_uvs = new UnityEngine.Vector2[]
	{
		new UnityEngine.Vector2(0.0f/4.0f, 3.0f/4.0f),
		new UnityEngine.Vector2(1.0f/4.0f, 3.0f/4.0f),
		new UnityEngine.Vector2(2.0f/4.0f, 3.0f/4.0f),
		new UnityEngine.Vector2(3.0f/4.0f, 3.0f/4.0f),
		new UnityEngine.Vector2(0.0f/4.0f, 2.0f/4.0f),
		new UnityEngine.Vector2(1.0f/4.0f, 2.0f/4.0f),
		new UnityEngine.Vector2(2.0f/4.0f, 2.0f/4.0f),
		new UnityEngine.Vector2(3.0f/4.0f, 2.0f/4.0f),
		new UnityEngine.Vector2(0.0f/4.0f, 1.0f/4.0f),
		new UnityEngine.Vector2(1.0f/4.0f, 1.0f/4.0f),
		new UnityEngine.Vector2(2.0f/4.0f, 1.0f/4.0f),
		new UnityEngine.Vector2(3.0f/4.0f, 1.0f/4.0f),
		new UnityEngine.Vector2(0.0f/4.0f, 0.0f/4.0f),
		new UnityEngine.Vector2(1.0f/4.0f, 0.0f/4.0f),
		new UnityEngine.Vector2(2.0f/4.0f, 0.0f/4.0f),
		new UnityEngine.Vector2(3.0f/4.0f, 0.0f/4.0f)
	};

	private class Block
	{
	/// <summary>
	/// Number of live slots in this block; Calc uses it to stop scanning once every live particle
	/// has been visited.
	/// </summary>
	public	int use_count;
	/// <summary>
	/// First vertex index of this block; slot i uses vertices idx_top + 4*i through idx_top + 4*i +
	/// 3.
	/// </summary>
	public	int idx_top;

	public	Ptcl[]	ptcls = new Ptcl[16];

		public Block(int idx)
		{
			idx_top = idx;
			for(int i=0;i<16;i++)
				ptcls[i] = new Ptcl();
		}
	};

	public EeL_btl_crumble01_km02_a03p3() : base(3)
	{
	}

	public override void Init()
	{
		m_max_ptcl_num = 60;

		Vector2[] uvs = new Vector2[4]{
			new Vector2(),
			new Vector2(),
			new Vector2(),
			new Vector2()};

		// Mesh for 64 quads, matching 4 blocks x 16 slots, tinted by m_plug.real_color.
		InitMesh(64, new Color(1.0f, 1.0f, 1.0f) * m_plug.real_color, uvs);

		for(int i=0;i<4;i++)
		{
			// Block i starts at vertex i*64 (16 quads x 4 vertices), so no two blocks share
			// vertices.
			m_blocks[i] = new Block(i * 64);
		}
	}

	public override void Update(Camera camera, float elapsed_frame)
	{
		Impl(elapsed_frame, m_fx.GetCurFrame(), true);

		// Only positions and UVs are pushed here, after Impl and Calc have rewritten them.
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

			// m_emit_frame is a countdown. Once it reaches zero or below, the while loop emits one
			// burst for every 2 frames owed, so a long elapsed step produces several catch-up
			// bursts.
			if(m_emit_frame <= 0.0f)
			{
				Vector3	pos = m_plug.transform.position;

				Quaternion quat = m_plug.transform.rotation;
				rymMatrix3x3 mat = new rymMatrix3x3();

				mat.FromQuaternion(ref quat);

				Vector3	scale = m_plug.transform.lossyScale;

				// When lossyScale is 1 on all axes within 1e-6, scale.x is set to float.MaxValue
				// as a flag so that the drift vectors skip the multiply.
				if((Mathf.Abs(1.0f - scale.x) < 0.000001f)
				&& (Mathf.Abs(1.0f - scale.y) < 0.000001f)
				&& (Mathf.Abs(1.0f - scale.z) < 0.000001f))
				{
					scale.x = float.MaxValue;
					// 全部が１なら何もしない
				}

				while(m_emit_frame <= 0.0f)
				{
					float	over_frame = plug_frame;

					float	progress = over_frame / m_plug.frame_num;

					int	r = 4;

					// How many frames ago this burst was due; for example, m_emit_frame of -3
					// means the burst is 3 frames late.
					float	emit_elapsed = -m_emit_frame;

					for(; r > 0; r--)
					{

						// Each particle draws its own life around 45 frames. If the burst is
						// already later than that life, the particle would be dead on arrival and
						// is not spawned.
						float	hoge_time = 45.0f + m_rand.GetFloatSymmetry(15.0f);
						if(emit_elapsed <= hoge_time)
						{
						Ptcl	ptcl = null;	

							int find_x = m_find_x;
							int find_y = m_find_y;

							// Round-robin search for a free slot starting at the saved cursor. It
							// checks at most 64 slots and wraps from block 3 back to block 0; a
							// hit sets i to 0 so the outer loop ends after that block.
							for(int i=64;i>0;)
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

								if(++find_y >= 4)
									find_y = 0;
							}

							// Both paths leave find_x at 0 and find_y on the block after the last
							// one searched. These lines therefore replace the values stored on a
							// hit, and the next search starts at slot 0 of the next block.
							m_find_x = find_x;
							m_find_y = find_y;

							// With every slot busy this particle is dropped, but the rest of the
							// burst still tries.
							if(ptcl == null)
								continue;

							ptcl.life = hoge_time;
							// A negative frame records the lateness. Calc's first step turns it
							// into the age, so the particle appears where it would be had it
							// spawned on time.
							ptcl.frame = -emit_elapsed;
							ptcl.init_pos = pos;

							// Both drift vectors are rotated into the emitter's orientation at
							// spawn and keep that orientation afterwards.
							mat.GetRotate(out ptcl.fv0, 0.0f, 0.04f, -0.04f);
							if(scale.x != float.MaxValue)
							{
								ptcl.fv0.x *= scale.x;
								ptcl.fv0.y *= scale.y;
								ptcl.fv0.z *= scale.z;
							}
				
							mat.GetRotate(out ptcl.fv1, 0.0f, -0.002f, 0.0f);
							if(scale.x != float.MaxValue)
							{
								ptcl.fv1.x *= scale.x;
								ptcl.fv1.y *= scale.y;
								ptcl.fv1.z *= scale.z;
							}

							// The spawn offset is a random point in a square of half-width 0.8 in
							// the local XY plane.
							ptcl.pos.x = m_rand.GetFloatSymmetry(0.8f);
							ptcl.pos.y = m_rand.GetFloatSymmetry(0.8f);
							ptcl.pos.z = 0.0f;

							float	angle_z = m_rand.GetFloatSymmetry(3.1415926535897932384626433832795f * 2.0f);

							rymUtil.QuaternionZXY(out ptcl.rot, angle_z, 0.0f, 0.0f);

							// Particles fly outward from the centre, with the direction then
							// jittered by up to 30 degrees around each axis; an offset of exactly
							// zero leaves speed at zero.
							ptcl.speed = ptcl.pos;
							ptcl.speed.Normalize();
			
							rymUtil.RotateZXY(ref ptcl.speed,
								m_rand.GetFloatSymmetry(30.0f / 180.0f * 3.1415926535897932384626433832795f),
								m_rand.GetFloatSymmetry(30.0f / 180.0f * 3.1415926535897932384626433832795f),
								m_rand.GetFloatSymmetry(30.0f / 180.0f * 3.1415926535897932384626433832795f));

							// Width and height are drawn independently around 0.2, so the quads
							// are generally not square.
							float	inital_scale_x = 0.2f + m_rand.GetFloatSymmetry(0.125f),
								inital_scale_y = 0.2f + m_rand.GetFloatSymmetry(0.125f);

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

		// GetTRS fills the plug's position, rotation matrix and scale; enable_trs decides whether
		// pos is scaled before it is rotated.
		bool	enable_trs = GetTRS(out plug_pos, out plug_rot, out plug_scale, out plug_mtx, out v0, out v1, out v2);

		// A zero or negative step still rewrites the vertices but neither ages nor moves any
		// particle.
		bool enable_step = elapsed_frame > 0.0f;

		Vector2	base_uv = new Vector2(0.0f, 0.0f);
		Vector2 uv_size = new Vector2(1.0f, 1.0f);

		Vector2	uv0 = new Vector2(),
			uv1 = new Vector2();

		Color col = new Color(m_plug.real_color.r, m_plug.real_color.g, m_plug.real_color.b, m_plug.real_color.a);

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

			// count stops the descending scan as soon as every live particle in the block has been
			// handled, including any that expire this frame.
			int	count = block.use_count;
			for(int i=16-1;i >= 0;i--)
			{
				Ptcl	ptcl = block.ptcls[i];

				if(ptcl.frame == float.MaxValue)
					continue;

				// Four vertices per quad: slot 5 of block 1 uses vertex 64 + 20 = 84.
				int	vertex_id = block.idx_top + (i << 2);

				float	hoge_time, hoge_time_r, scale_value;
				if(enable_step)
				{
					float	add = elapsed_frame;
					// On the first step after spawn, frame -3 becomes age 3 and the particle moves
					// 3 frames' worth regardless of elapsed_frame. Later steps add elapsed_frame.
					if(ptcl.frame >= 0.0f)
						ptcl.frame += add;
					else
						ptcl.frame = (add = -ptcl.frame);

					// Expired: clear the quad, free the slot and keep block.use_count and
					// m_active_num in step before moving on.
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

					// 0.04 units of travel per frame along the unit speed.
					add *= 80.0f * 0.0005f;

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

				// アルファは今のとこなし。時間で透明にしたいから。

				{

				scale_value = hoge_time;

				float	scale_a0, scale_a1;

				// Size falls as 1 - 0.8*t^2, where t = age/life; t = 0.5 gives 0.8 and t = 1 gives
				// 0.2.
				scale_a0 = 1.0f + (-0.8f) * (scale_value * scale_value);
				scale_a1 = 1.0f + (-0.8f) * (scale_value * scale_value);

				scale.x = ptcl.scale_x * scale_a0;
				scale.y = ptcl.scale_y * scale_a1;
				}

				// UV

				if((ptcl.unique & 65536U) == 0)
				{
					// Bit 16 clear mirrors the quad horizontally by swapping the U ends; bit 17
					// does the same for V below.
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

				{
					// The sheet cycles every 16 frames. Frame 20 gives time 0.25 and cell 3
					// (corner 0.75, 0.75). A time of exactly 1.0 is not wrapped and selects cell
					// 15.
					float	time = ptcl.frame * (1.0f / 16.0f);
					if(time > 1.0f)
						time %= 1.0f;

					uint	pos = (uint)(15.999f * time);

					if((ptcl.unique & 65536U) == 0)
					{
						// In the mirrored case uv0 becomes cell.x + 0.25 and uv1 becomes cell.x.
						// Otherwise uv0 is cell.x and uv1 is cell.x + 0.25. Either way the quad
						// spans one quarter-wide cell.
						uv0.x = uv0.x - (1.0f - ms_uvs[pos].x) + (1.0f / 4.0f);
						uv1.x = uv0.x - (1.0f / 4.0f);
					}
					else
					{
						uv0.x = uv0.x + ms_uvs[pos].x;
						uv1.x = uv0.x + (1.0f / 4.0f);
					}
	 
					if((ptcl.unique & 131072U) == 0)
					{
						uv0.y = uv0.y - (1.0f - ms_uvs[pos].y) + (1.0f / 4.0f);
						uv1.y = uv0.y - (1.0f / 4.0f);
					}
					else
					{
						uv0.y = uv0.y + ms_uvs[pos].y;
						uv1.y = uv0.y + (1.0f / 4.0f);
					}
				}

				// pos is scaled by the plug scale only when GetTRS reports transform data, and is
				// then rotated by the plug matrix.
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


				// The fv1 drift uses the discrete sum age*(age+1)/2. At age 10 the offset is
				// 10*fv0 + 55*fv1, which gives 55 * -0.002 = -0.11 along the emitter's rotated
				// negative Y before scaling.
				float hoge_hoge = ptcl.frame;
				v1.x += hoge_hoge * ptcl.fv0.x;
				v1.y += hoge_hoge * ptcl.fv0.y;
				v1.z += hoge_hoge * ptcl.fv0.z;

				float hoge_hoge_hoge = hoge_hoge * 0.5f * (hoge_hoge + 1.0f);
				v1.x += hoge_hoge_hoge * ptcl.fv1.x;
				v1.y += hoge_hoge_hoge * ptcl.fv1.y;
				v1.z += hoge_hoge_hoge * ptcl.fv1.z;

				// v2 and v3 come from the particle's rotation and are scaled below by particle
				// size times plug scale.
				Rot2VecBB(out v2, out v3, ref rot);

				// The plug_pos added above is removed again, so the vertex centre reaches
				// SetVtxPos relative to the plug position.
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

				// Colour is written only when the plug or this part flags a colour change.
				if(update_color)
				{
					SetVtxColor(colors, vertex_id, ref col);
				}


				if(--count == 0)
					break;
			}
		}

	}
}

}
