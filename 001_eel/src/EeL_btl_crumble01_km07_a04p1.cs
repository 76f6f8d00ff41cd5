/*
 * Runs a pooled particle effect whose quads scatter in a plane, drift, fall with acceleration and
 * shrink while cycling through a 4x4 texture atlas. Init builds four blocks of sixteen slots, and
 * each slot owns four consecutive mesh vertices. Each Update first runs emission in
 * InternalUpdate, which fills free slots in bursts of up to four every two frames. Update_ then
 * advances every live slot, frees expired ones and writes positions, UVs and optionally colors,
 * after which the vertex and UV arrays are handed to the mesh. A slot is free exactly when its
 * frame is float.MaxValue, and both passes keep block use counts and m_active_num in step with
 * that marker.
 */
using UnityEngine;

namespace eel
{
// ---------------------------------------------------------------- p1
class EeL_btl_crumble01_km07_a04p1 : rhyme.rymFXParticle2Base
{
	/// <summary>
	/// One particle slot: frame equal to float.MaxValue marks it free, a negative frame marks a
	/// particle just emitted that still owes its late start, and any other value counts the frames
	/// it has lived.
	/// </summary>
	private class Ptcl
	{
		public Vector3 pos;
		public Vector3 init_pos;
		public float frame = float.MaxValue;
		public float life;
		
		public Vector3 speed;
		public Quaternion rot;
		
		public float scale_x;
		public float scale_y;
		public uint unique;
		
		/// <summary>
		/// fv0 is a per-frame drift and fv1 a per-frame acceleration, both turned by the transform
		/// rotation at emission and also scaled unless the scale was about one, so later transform
		/// changes do not bend them.
		/// </summary>
		public Vector3 fv0, fv1;
	};
	
	/// <summary>
	/// Sixteen slots whose quads occupy 64 vertices starting at idx_top; use_count tracks live
	/// slots so Update_ can skip empty blocks and stop a block early.
	/// </summary>
	private class Block
	{
	    public int use_count = 0;
		public int idx_top;
		public Ptcl[] ptcls = new Ptcl[16];
		
		public Block(int idx)
		{
		    this.idx_top = idx;
			for(int i = 0; i < 16; ++i)
			{
			    this.ptcls[i] = new Ptcl();
			}
		}
	};
	
	/// <summary>
	/// Holds nulls until Init runs, which is why Update_ stops at a null block.
	/// </summary>
	private Block[] m_blocks = new Block[4];

// ---------------------------------------------------------------- p1/initialize
    static Vector2[] ms_uvs =
    {
	    new Vector2(0.0f,  0.75f), new Vector2(0.25f, 0.75f),
	    new Vector2(0.5f,  0.75f), new Vector2(0.75f, 0.75f),
	    new Vector2(0.0f,  0.5f),  new Vector2(0.25f, 0.5f),
	    new Vector2(0.5f,  0.5f),  new Vector2(0.75f, 0.5f),
	    new Vector2(0.0f,  0.25f), new Vector2(0.25f, 0.25f),
	    new Vector2(0.5f,  0.25f), new Vector2(0.75f, 0.25f),
	    new Vector2(0.0f,  0.0f),  new Vector2(0.25f, 0.0f),
	    new Vector2(0.5f,  0.0f),  new Vector2(0.75f, 0.0f),
	};
	
	public EeL_btl_crumble01_km07_a04p1() : base(1) {}
	
	public override void Init()
	{
		m_max_ptcl_num = 60;

        Vector2[] uvs = { default(Vector2), default(Vector2), default(Vector2), default(Vector2) };
		// 64 quads, one per slot across the four blocks; the four UVs start at zero and are
		// rewritten per particle in Update_.
		base.InitMesh(64, new Color(1, 1, 1, 1) * m_plug.real_color, uvs);

		for(int i = 0; i < 4; ++i)
		{
		    // Block i starts at vertex i*64, so slot s of block i uses vertices i*64+s*4 through
		    // i*64+s*4+3.
		    m_blocks[i] = new Block(i * 64);
		}
	}

// ---------------------------------------------------------------- p1/update

	public override void Update(Camera camera, float elapsed_frame)
	{
		// Emission and simulation run first, so the arrays assigned to the mesh below hold this
		// frame's data.
		InternalUpdate(elapsed_frame, m_fx.GetCurFrame(), true);
		m_mesh.vertices = m_verts;
		m_mesh.uv = m_uvs;
	}

	private void InternalUpdate(float elapsed_frame, float cur_frame, bool enable_skip)
	{
		float part_frame = cur_frame - m_plug.start;
		bool is_play = m_plug.IsEnable(cur_frame);
		if(is_play && CanEmit()){
			// m_emit_frame is a countdown; each burst adds 2, so the rate stays at four particles
			// per two frames however the elapsed time is split.
			m_emit_frame -= elapsed_frame;
			if (m_emit_frame <= 0.0f) {
				// transform
				Vector3 traP = m_plug.transform.position;
				Quaternion traR = m_plug.transform.rotation;
				rhyme.rymMatrix3x3 matSlerp = new rhyme.rymMatrix3x3();
				matSlerp.FromQuaternion(ref traR);

				Vector3 traS = m_plug.transform.lossyScale;
				// When the lossy scale is one on all axes within 1e-6, traS.x becomes
				// float.MaxValue, a local flag that skips scaling fv0 and fv1 below.
				if (Mathf.Abs(1f - traS.x) < 1e-6f && Mathf.Abs(1f - traS.y) < 1e-6f && Mathf.Abs(1f - traS.z) < 1e-6f)
				{
					traS.x = float.MaxValue;
				}

				// Catches up on every burst missed during this step. Example: m_emit_frame 0.5 and
				// elapsed_frame 5.5 give -5, so bursts run at t = 5, 3 and 1, and the loop stops
				// when the value reaches 1.
				while (m_emit_frame <= 0.0f) {
					float ratio_all = part_frame;
					float t_start = ratio_all / m_plug.frame_num;

                    int count = 4; // per
					// t is how many frames ago this burst was due; a particle whose life is
					// shorter than t would already be dead, so it is skipped.
					float t = -m_emit_frame;
					for (; count > 0; --count)
					{
						// Life falls between 30 and 60 frames around 45.
						float life = 45 + m_rand.GetFloatSymmetry(15);
						if(t > life)
						    continue;
						    
						Ptcl ptcl = null;
						// Circular search over up to 64 slots from the remembered cursor; if every
						// slot checked is live, ptcl stays null and this particle is dropped.
						int i = m_find_x;
						int k = m_find_y;
						int count_block = 64;
						while (count_block > 0)
						{
						    Block block = m_blocks[k];
						    for(; i < 16; ++i, --count_block)
						    {
						        if(block.ptcls[i].frame == float.MaxValue) {
						            ptcl = block.ptcls[i];
						            block.use_count ++;
						            m_active_num ++;
						            m_find_x =  i + 1;
						            m_find_y =  k;
						            count_block = 0;
						            break;
						        }
						    }
						    i = 0;
						    if(++k >= 4) {
						        k = 0;
						    }
						}
						// These final values are the ones kept: after a hit, i has been reset to 0
						// and k advanced, so the next search starts at slot 0 of the following
						// block.
						m_find_x =  i;
						m_find_y =  k;
						
						if (ptcl != null) {
							ptcl.life = life;
							// The negative frame records the lateness, so Update_ advances this
							// particle by t rather than by the full elapsed time on its first
							// pass.
							ptcl.frame = -t;

							ptcl.init_pos = traP;
							matSlerp.GetRotate(out ptcl.fv0, 0, 0.04f, -0.04f);	// 縦に引き延
							if (traS.x != float.MaxValue)
							{
								ptcl.fv0.x *= traS.x;
								ptcl.fv0.y *= traS.y;
								ptcl.fv0.z *= traS.z;
							}
							matSlerp.GetRotate(out ptcl.fv1, 0, -0.002f, 0);	// 加速度つけて下に落下
							if (traS.x != float.MaxValue)
							{
								ptcl.fv1.x *= traS.x;
								ptcl.fv1.y *= traS.y;
								ptcl.fv1.z *= traS.z;
							}
							
							// 平面内でのランダム
							ptcl.pos.x = m_rand.GetFloatSymmetry(1);
							ptcl.pos.y = m_rand.GetFloatSymmetry(0.5f);
							ptcl.pos.z = 0;
							// 回転角
							float angle = m_rand.GetFloatSymmetry(6.283185f);
							rhyme.rymUtil.QuaternionZXY(out ptcl.rot, angle, 0, 0);
						
							// 速度方向
							ptcl.speed = ptcl.pos;
							ptcl.speed.Normalize();
							// The direction points outward from the plane's centre and is then
							// tilted by up to 0.523599 rad on each axis; a zero pos leaves a zero
							// direction, since Unity's Normalize yields zero for a near-zero
							// vector.
							rhyme.rymUtil.RotateZXY(ref ptcl.speed, m_rand.GetFloatSymmetry(0.523599f), m_rand.GetFloatSymmetry(0.523599f), m_rand.GetFloatSymmetry(0.523599f));
						
							// スケール（7.5%～32.5％）
							float scale_x = 0.2f + m_rand.GetFloatSymmetry(0.125f);
							float scale_y = 0.2f + m_rand.GetFloatSymmetry(0.125f);
						
							ptcl.scale_x = scale_x;
							ptcl.scale_y = scale_y;
							// Update_ reads only bits 0x10000 and 0x20000 of this value, to choose
							// horizontal and vertical UV mirroring.
							ptcl.unique = m_rand.GetUIntMax();
						}
					}
					
					m_emit_frame += 2; // 発生間隔
				}
			}
		}

		Update_(elapsed_frame);
	}
	
	private void Update_(float elapsed_frame)
	{
		Vector3 traP, traS, vecX, vecY, pos, addP, addS;
		Quaternion traR;
		rhyme.rymMatrix3x3 matSlerp;
		// This traS comes from GetTRS and is not the emission-time flag value; it scales the local
		// position when use_trs is true and always scales the quad edges.
		bool use_trs = base.GetTRS(out traP, out traR, out traS, out matSlerp, out pos, out vecX, out vecY);

		// 速度処理をするか
		bool update_spd = elapsed_frame > 0;
		Vector2 maX = new Vector2(0, 0);
		Vector2 maY = new Vector2(1, 1);
		Vector2 t = new Vector2();
		Vector2 delay_t = new Vector2();
		 Color colorGrobal = new Color(m_plug.real_color.r, m_plug.real_color.g, m_plug.real_color.b, m_plug.real_color.a);
		 bool update_color = m_plug.update_color || m_update_color;

		Vector3 scale = new Vector3(1, 1, 1);

		Vector2[] m_uvs__ = m_uvs;
		Color[] m_colors__ = m_colors;

		foreach (Block block in m_blocks)
		{
		    if(block == null)
		        break;
		    
		    if(block.use_count <= 0)
		        continue;
		    
		    int count_ptcl = block.use_count;

			for (int i = 15; i >= 0; --i)
			{
				Ptcl ptcl = block.ptcls[i];
				
				if(ptcl.frame == float.MaxValue)
					continue;

				int top = block.idx_top + (i << 2);

				float ratio;
				float move;
				if(update_spd) {
					// A live frame advances by elapsed_frame, while a negative one becomes its
					// lateness. Example: a particle emitted 3 frames late has frame -3, which
					// becomes 3, and it moves 3 frames' worth.
					if(ptcl.frame >= 0) {
						move = elapsed_frame;
						ptcl.frame += move;
					} else {
						move = -ptcl.frame;
						ptcl.frame = move;
					}

					// On expiry the quad's vertices are cleared and the slot returns to the pool;
					// if it was the block's last live slot, the scan of this block ends.
					if (ptcl.frame > ptcl.life)
					{
					    base.ClearVtx(top);
						// 初期化
						ptcl.frame = float.MaxValue;
						
						block.use_count --;
						m_active_num --;
						if(--count_ptcl == 0)
						    break;
						continue;
					}
					
					delay_t.x = t.x = ptcl.frame;
					ratio = t.x / ptcl.life;
					
					// 1.0/25秒で進む距離
					move = 0.04f * move;
					
					// 座標更新
					ptcl.pos.x += ptcl.speed.x * move;
					ptcl.pos.y += ptcl.speed.y * move;
					ptcl.pos.z += ptcl.speed.z * move;
				} else {
					delay_t.x = t.x = ptcl.frame;
					ratio = t.x / ptcl.life;
				}

				// rotation
				Quaternion rotate = ptcl.rot;

				// スケール
				float ax, ay;
				float ratio_scale = ratio;
				ratio_scale *= ratio_scale;
				// Size shrinks with the square of the life ratio: 1 at birth, 0.8 at half life and
				// 0.2 at the end.
				ax =  1 + (-0.8f) * ratio_scale;
				ay =  1 + (-0.8f) * ratio_scale;
				scale.x = ptcl.scale_x * ax;
				scale.y = ptcl.scale_y * ay;
				
				if( (ptcl.unique & 0x10000) == 0)
				{
				    t.x = maY.x;
				    delay_t.x = maX.x;
				}
				else
				{
				    t.x = maX.x;
				    delay_t.x = maY.x;
				}
				
				if( (ptcl.unique & 0x20000) == 0)
				{
				    t.y = maY.y;
				    delay_t.y = maX.y;
				}
				else
				{
				    t.y = maX.y;
				    delay_t.y = maY.y;
				}
				
				float uv_f = ptcl.frame * 0.0625f; // /16
				if(uv_f > 1) {uv_f %= 1f;}
				// Advances one atlas cell per frame and repeats every 16 frames; 15.999 keeps the
				// index at 15 when uv_f is exactly 1. Example: frame 20 gives 1.25, wrapped to
				// 0.25, index 3, cell (0.75, 0.75).
				uint uv_ptn = (uint)(15.999f * uv_f);
				if( (ptcl.unique & 0x10000) == 0)
				{
				    // With the bit clear, t ends at the cell's right edge u+0.25 and delay_t at u;
				    // with the bit set the two swap, mirroring the sprite inside the same cell.
				    t.x -= (1f - ms_uvs[uv_ptn].x) - 0.25f;
				    delay_t.x = t.x - 0.25f;
				}
				else
				{
				    t.x += ms_uvs[uv_ptn].x;
				    delay_t.x = t.x + 0.25f;
				}
				if( (ptcl.unique & 0x20000) == 0)
				{
				    t.y -= (1f - ms_uvs[uv_ptn].y) - 0.25f;
				    delay_t.y = t.y - 0.25f;
				}
				else
				{
				    t.y += ms_uvs[uv_ptn].y;
				    delay_t.y = t.y + 0.25f;
				}

				// init to world
				if (use_trs == true)
				{
					pos.x = ptcl.pos.x * traS.x;
					pos.y = ptcl.pos.y * traS.y;
					pos.z = ptcl.pos.z * traS.z;
				}
				else
				{
					pos = ptcl.pos;
				}

				matSlerp.GetRotate(out pos, ref pos); // 回転処理

				pos.x += traP.x; // 初期位置
				pos.y += traP.y;
				pos.z += traP.z;

				// 1/25秒ごとの速度
				float rr = ptcl.frame;
				pos.x += rr * ptcl.fv0.x;
				pos.y += rr * ptcl.fv0.y;
				pos.z += rr * ptcl.fv0.z;

				// 加速度つけて落下
				float rr0 = ptcl.frame;
				// rr1 is the triangular number n(n+1)/2, the sum of per-frame accelerated steps.
				// Example: frame 10 gives 55, a fall of 0.11 along the rotated down axis before
				// scaling.
				float rr1 = rr0 * 0.5f * (rr0 + 1);
				pos.x += rr1 * ptcl.fv1.x;
				pos.y += rr1 * ptcl.fv1.y;
				pos.z += rr1 * ptcl.fv1.z;

				// 四角形のベクトル2本を得る (to vector)
				base.Rot2VecBB(out addP, out addS, ref rotate);

				// Subtracting traP undoes the addition above, so the vertex is written relative to
				// the transform position.
				pos.x -= traP.x; // 初期位置
				pos.y -= traP.y;
				pos.z -= traP.z;

				// スケール（ローカルのみ乗数するメモ）
				float vx = scale.x * traS.x;
				float vy = scale.y * traS.y;
				addP.x *= vx;
				addP.y *= vx;
				addP.z *= vx;
				addS.x *= vy;
				addS.y *= vy;
				addS.z *= vy;
				
				base.SetVtxPos(top, ref pos, ref addP, ref addS);
				rhyme.rymFXParticle2Base.SetVtxUV(m_uvs__, top, ref t, ref delay_t);
				if (update_color)
				{
					rhyme.rymFXParticle2Base.SetVtxColor(m_colors__, top, ref colorGrobal);
				}

				// Stops once every live slot of this block has been visited.
				if(--count_ptcl == 0)
				    break;
			}
		}
	}

};

}
