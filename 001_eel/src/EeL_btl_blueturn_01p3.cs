/*
 * Runs a pool of 16 quads that start on an ellipse around the effect, drift outward, and step
 * through a 4x4 texture sheet over a random life of around 24 frames. Update calls Update_, which
 * spawns particles on a timer while the plug is enabled and then calls UpdatePosition to age,
 * retire and write every live particle; Update then copies vertices and UVs into the mesh. A slot
 * is free exactly when its frame is float.MaxValue. Both phases keep use_count, m_active_num and
 * the m_find_x/m_find_y cursor in step.
 */
using UnityEngine;
using rhyme;

namespace eel
{
class EeL_btl_blueturn_01p3 : rymFXParticle2Base 
{
	/// <summary>
	/// A single block holds all 16 slots; Block(i*64) gives it index base 0, and each slot owns
	/// four vertices starting at idx_top + slot*4.
	/// </summary>
	private Block[] m_blocks = new Block[1];
	/// <summary>
	/// frame is the age in frames; float.MaxValue marks a free slot, and a negative value holds a
	/// spawn offset that the next update applies.
	/// </summary>
	private class Ptcl 
	{
		public Vector3 pos;
		public Vector3 init_pos;
		public rymMatrix3x3 init_rot;
		public float life;
		public Vector3 speed;
		public Quaternion rot;
		public float scale_x;
		public float scale_y;
		/// <summary>
		/// Random bits; bits 0x10000 and 0x20000 choose whether the sheet cell is mirrored in x and
		/// in y.
		/// </summary>
		public uint unique;
		/// <summary>
		/// Per-frame drift in the orientation captured at spawn, applied in UpdatePosition as
		/// inertia that builds up over time.
		/// </summary>
		public Vector3 fv0;
		/// <summary>
		/// Multiplier on the frame step when moving, so particles travel at different rates.
		/// </summary>
		public float w0;
		public float frame=float.MaxValue;
	}

	private class Block 
	{
		public int use_count;
		public int idx_top;
		public Ptcl[] ptcls;
		public Block( int idx )
		{
			this.idx_top = idx;
			this.ptcls = new Ptcl[16];
			for ( int i_=0; i_<16; ++i_ )
			{
				this.ptcls[i_] = new Ptcl();
			}
		}
	}
	public EeL_btl_blueturn_01p3() : base(4)
	{
	}
	public override void Init()
	{
		// Update_ reads m_blocks[0], so Init must run before the first Update; the zero UVs passed
		// here are overwritten per particle.
		m_max_ptcl_num = 16;
		Vector2[] uvs = new Vector2[]{ 
			new Vector2(0.0f, 0.0f), new Vector2(0.0f, 0.0f), new Vector2(0.0f, 0.0f), new Vector2(0.0f, 0.0f) };
		SetTwoColors(new Color(0, 0.50293468f, 1, 1), 1.0f, 1.0f);
		InitMesh(16, new Color(0, 0, 1, 1) * m_plug.real_color, uvs);
		for ( int i=0; i<1; ++i )
		{
			m_blocks[i] = new Block(i*64);
		}
	}
	/// <summary>
	/// Lower-left corners of the 16 cells of a 4x4 sheet, row by row from the top; UpdatePosition
	/// picks one by life fraction.
	/// </summary>
	private static Vector2[] ms_uvs = new Vector2[]{ 
		new Vector2(0.0f, 0.75f), new Vector2(0.25f, 0.75f), new Vector2(0.5f, 0.75f), new Vector2(0.75f, 0.75f),
		new Vector2(0.0f, 0.5f), new Vector2(0.25f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.75f, 0.5f),
		new Vector2(0.0f, 0.25f), new Vector2(0.25f, 0.25f), new Vector2(0.5f, 0.25f), new Vector2(0.75f, 0.25f),
		new Vector2(0.0f, 0.0f), new Vector2(0.25f, 0.0f), new Vector2(0.5f, 0.0f), new Vector2(0.75f, 0.0f) };
	public override void Update( Camera camera, float elapsed_frame )
	{
		Update_(elapsed_frame, m_fx.GetCurFrame(), true);
		{
			// メッシュに書き戻す
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
	}
	private void Update_( float elapsed_frame, float cur_frame, bool enable_skip )
	{
		float local_frame = cur_frame - m_plug.start;
		bool plug_enable = m_plug.IsEnable(cur_frame);
		// 発生
		if ( plug_enable && CanEmit() )
		{
			// m_emit_frame counts down to the next spawn; once it is at or below zero, the while
			// loop keeps spawning until it is positive again, so a long elapsed time can yield
			// several spawns in one call.
			m_emit_frame -= elapsed_frame;
			if ( m_emit_frame <= 0 )
			{
				// エフェクト座標
				Vector3 ptcl_pos = m_plug.transform.position;
				// エフェクト回転
				Quaternion ptcl_quat = m_plug.transform.rotation;
				rymMatrix3x3 ptcl_rot = new rymMatrix3x3();
				ptcl_rot.FromQuaternion(ref ptcl_quat);
				Vector3 extraScale = m_plug.transform.lossyScale;
				// A lossy scale within 1e-6 of one on every axis is flagged by setting x to
				// float.MaxValue, which later skips scaling fv0.
				if ( System.Math.Abs(1-extraScale.x) < 0.000001f && System.Math.Abs(1-extraScale.y) < 0.000001f && System.Math.Abs(1-extraScale.z) < 0.000001f )
					extraScale.x = float.MaxValue;
				while ( m_emit_frame <= 0 )
				{
					float local_frame_work = local_frame;
					float local_frame_rate = (local_frame_work) / m_plug.frame_num;
					// How far past due this spawn is; an m_emit_frame of -0.5 gives 0.5, stored as
					// frame -0.5 so the particle starts half a frame old. A spawn older than its
					// own life is dropped.
					float particle_frame = -m_emit_frame;
					float esc = 24 + m_rand.GetFloatSymmetry(8);
					if ( particle_frame <= esc )
					{
						// 空きを探す
						Ptcl ptcl = null;
						int find_x = m_find_x;
						int find_y = m_find_y;
						// Scans slots from the stored cursor, wrapping, until it finds one whose
						// frame is float.MaxValue; if none is free, ptcl stays null and this spawn
						// is lost, but the interval is still added below.
						for ( int count=16; count>0; )
						{
							Block block = m_blocks[find_y];
							for ( ; find_x<16; ++find_x, --count )
							{
								if ( block.ptcls[find_x].frame == float.MaxValue )
								{
									ptcl = block.ptcls[find_x];
									block.use_count++;
									m_active_num++;
									m_find_x = find_x+1;
									m_find_y = find_y;
									count = 0;
									break;
								}
							}
							find_x = 0;
							if ( ++find_y >= 1 ) find_y = 0;
						}
						m_find_x = find_x;
						m_find_y = find_y;
						if ( ptcl != null )
						{
							ptcl.life = esc;
							ptcl.frame = -particle_frame;
							ptcl.init_pos = ptcl_pos;
							ptcl.init_rot = ptcl_rot;
							ptcl.init_rot.GetRotate(out ptcl.fv0, -0.3f, 0.2f, 0);
							// Compares against the float.MaxValue flag set above.
							if ( extraScale.x != float.MaxValue )
							{
								ptcl.fv0.x *= extraScale.x;
								ptcl.fv0.y *= extraScale.y;
								ptcl.fv0.z *= extraScale.z;
							}
							// 円上に散らす
							{
								// Start point on an ellipse, 100 wide and 50 high, in the local XY
								// plane.
								float angle = m_rand.GetFloat(rymMath.PI2);
								ptcl.pos.x = rymSinCos.Sin(angle) * (100f);
								ptcl.pos.y = rymSinCos.Cos(angle) * (50f);
								ptcl.pos.z = 0;
							}
							// 旋回
							{
								float angle = m_rand.GetFloatSymmetry(rymMath.PI2);
								rymUtil.QuaternionZXY(out ptcl.rot, angle, 0, 0);

								ptcl.speed = ptcl.pos;
								ptcl.speed.Normalize();
								float speed0;
								float local_frame_rate_work = local_frame_rate;
								// local_frame_rate is the plug's progress; over the first half the
								// speed falls linearly from 2.0 to 0.2 (a rate of 0.25 gives 2 -
								// 1.8*0.5 = 1.1), and it stays 0.2 after that.
								if ( local_frame_rate_work < 0.5f )
								{
									local_frame_rate_work *= 2.0f;
									// 徐々に減速
									speed0 = 2.0f + -1.8f*(local_frame_rate_work);
								}
								else
								{
									local_frame_rate_work = (local_frame_rate_work-0.5f)*2.0f;
									speed0 = (0.2f);
								}
								ptcl.speed.x *= speed0;
								ptcl.speed.y *= speed0;
								ptcl.speed.z *= speed0;
							}
							float scale_x_work, scale_y_work;
							{
								// One shared offset f keeps the height exactly 10 more than the
								// width.
								float f=m_rand.GetFloatSymmetry(10);
								scale_x_work = (50+f);
								scale_y_work = (60+f);
							}
							ptcl.scale_x = scale_x_work;
							ptcl.scale_y = scale_y_work;
							ptcl.unique = m_rand.GetUIntMax();
							ptcl.w0 = 5+m_rand.GetFloatSymmetry(2);
						}
					}
					{
						float emit_interval_work;
						float local_frame_rate_work = local_frame_rate;
						// The gap between spawns grows quadratically from 1 to 2 frames over the
						// first half (a rate of 0.25 gives 1 + 0.5² = 1.25) and is 2 after that;
						// the clamp keeps it at 1 frame or more, so the while loop ends.
						if ( local_frame_rate_work < 0.5f )
						{
							local_frame_rate_work *= 2.0f;
							local_frame_rate_work *= local_frame_rate_work;
							// 徐々に発生を減らす
							emit_interval_work = (1+1*(local_frame_rate_work));
						}
						else
						{
							local_frame_rate_work = ((local_frame_rate_work-0.5f)*2.0f);
							emit_interval_work = (2);
						}
						m_emit_frame += (emit_interval_work >= 1.0f ? emit_interval_work : 1.0f);
					}
				}
			}
		}
		UpdatePosition(elapsed_frame);
	}
	// 座標更新
	private void UpdatePosition( float elapsed_frame )
	{
		Vector3 offset, trans, pos, vec_x, vec_y;
		Quaternion offsetQ;
		rymMatrix3x3 rotMatrix;
		bool offsetTRS = GetTRS(out offset, out offsetQ, out trans, out rotMatrix, out pos, out vec_x, out vec_y);
		// When no time has elapsed, particles are redrawn at their current age without moving or
		// expiring.
		bool lf_proc = (elapsed_frame>0);
		Vector2 uv0 = new Vector2(0.0f, 0.0f), uv1 = new Vector2(1.0f, 1.0f);
		Vector2 ptcl_uv0 = new Vector2();
		Vector2 ptcl_uv1 = new Vector2();
		Color color = new Color(0, 0, m_plug.real_color.b, m_plug.real_color.a);
		bool update_color = m_plug.update_color || m_update_color;
		Quaternion ptcl_rot = new Quaternion();
		Vector3 ptcl_scale = new Vector3(1, 1, 1);
		Vector2[] uvs = m_uvs;
		Color[] colors = m_colors;
		foreach ( Block block in m_blocks )
		{
			if ( block == null ) break;
			if ( block.use_count > 0 )
			{
				// count starts at the live total, so the loop stops after the last live particle
				// instead of scanning every slot.
				for ( int count = block.use_count, j=15; (j>=0); --j )
				{
					Ptcl ptcl = block.ptcls[j];
					if ( ptcl.frame != float.MaxValue )
					{
						int cur_idx = block.idx_top + (j<<2);
						float local_frame_rate, frame_step;
						if ( lf_proc )
						{
							// フレームを進める
							if ( ptcl.frame >= 0 )
							{
								frame_step = elapsed_frame;
								ptcl.frame += frame_step;
							}
							else
							{
								// On the first update after a spawn, the negative frame becomes
								// its absolute value, so the particle ages and moves by its own
								// spawn offset rather than by the whole elapsed time.
								float next_frame = -ptcl.frame;
								frame_step = next_frame;
								ptcl.frame = next_frame;
							}
							// An expired slot gets its quad cleared and is returned to the pool;
							// the live count still drops, so the early break stays correct.
							if ( ptcl.frame > ptcl.life )
							{
								// インデックスバッファを0にして描画しない
								ClearVtx(cur_idx);
								// スキップ
								ptcl.frame = float.MaxValue;
								// もうええわ
								block.use_count--;
								m_active_num--;
								if ( --count == 0 ) break;
								continue;
							}
							{
								float norm_frame;
								norm_frame = ptcl.frame;
								local_frame_rate = norm_frame / ptcl.life;
							}
							frame_step = ptcl.w0 * frame_step;
							ptcl.pos.x += ptcl.speed.x * frame_step;
							ptcl.pos.y += ptcl.speed.y * frame_step;
							ptcl.pos.z += ptcl.speed.z * frame_step;
						}
						else
						{
							float norm_frame;
							norm_frame = ptcl.frame;
							local_frame_rate = norm_frame / ptcl.life;
						}
						// 修飾
						{
							float scale;
							ptcl_rot = ptcl.rot;
							{
								float angle = local_frame_rate;
								// t(2-t) eases from 0 to 1, fast at first, so the scale shrinks
								// from 1.2 to 1.0; at t = 0.5 the eased value is 0.75 and the
								// scale 1.05.
								angle = - angle * (angle - 2);
								scale = 1.2f + -0.2f * angle;
							}
							ptcl_scale.x = ptcl.scale_x * scale;
							ptcl_scale.y = ptcl.scale_y * (scale);
							if ( (ptcl.unique & 0x10000) == 0 )
							{
								ptcl_uv0.x = uv1.x;
								ptcl_uv1.x = uv0.x;
							}
							else
							{
								ptcl_uv0.x = uv0.x;
								ptcl_uv1.x = uv1.x;
							}
							if ( (ptcl.unique & 0x20000) == 0 )
							{
								ptcl_uv0.y = uv1.y;
								ptcl_uv1.y = uv0.y;
							}
							else
							{
								ptcl_uv0.y = uv0.y;
								ptcl_uv1.y = uv1.y;
							}
							uint index;
							{
								// 15.999 maps the fraction 0..1 onto cells 0..15, so that t of
								// exactly 1 still gives 15.
								index = (uint)(15.999f*local_frame_rate);
							}
							if ( (ptcl.unique & 0x10000) == 0 )
							{
								// With the bit clear, uv0.x starts at 1 and ends at cell.x + 0.25
								// while uv1.x is cell.x, so the cell's corners are swapped; a cell
								// x of 0.5 gives 0.75 and 0.5.
								ptcl_uv0.x -= (1-ms_uvs[index].x)-0.25f;
								ptcl_uv1.x = ptcl_uv0.x - 0.25f;
							}
							else
							{
								ptcl_uv0.x += ms_uvs[index].x;
								ptcl_uv1.x = ptcl_uv0.x + 0.25f;
							}
							if ( (ptcl.unique & 0x20000) == 0 )
							{
								ptcl_uv0.y -= (1-ms_uvs[index].y)-0.25f;
								ptcl_uv1.y = ptcl_uv0.y - 0.25f;
							}
							else
							{
								ptcl_uv0.y += ms_uvs[index].y;
								ptcl_uv1.y = ptcl_uv0.y + 0.25f;
							}
						}
						// 座標変換
						if ( offsetTRS )
						{
							pos.x = ptcl.pos.x * trans.x;
							pos.y = ptcl.pos.y * trans.y;
							pos.z = ptcl.pos.z * trans.z;
						}
						else
						{
							pos = ptcl.pos;
						}
						// Position uses init_rot and init_pos captured at spawn, so live particles
						// do not follow later motion of the effect transform.
						ptcl.init_rot.GetRotate(out pos, ref pos);
						pos.x += ptcl.init_pos.x;
						pos.y += ptcl.init_pos.y;
						pos.z += ptcl.init_pos.z;
						// 慣性
						{
							float frame = ptcl.frame;
							// With f = frame - 1, the term f(f+1)/2 is a triangular sum, so the
							// drift accumulates like constant acceleration; a frame of 3 gives
							// 3*fv0.
							if ( frame >= 1 )
							{
								frame -= 1;
								float work = frame*0.5f*(frame+1);
								pos.x += work*ptcl.fv0.x;
								pos.y += work*ptcl.fv0.y;
								pos.z += work*ptcl.fv0.z;
							}
						}
						Rot2Vec(out vec_x, out vec_y, ref ptcl_rot);
						// Vertices are written relative to the offset returned by GetTRS.
						pos.x -= offset.x;
						pos.y -= offset.y;
						pos.z -= offset.z;
						float scaleX_v = ptcl_scale.x * trans.x, scaleY_v = ptcl_scale.y * trans.y;
						vec_x.x *= scaleX_v;
						vec_x.y *= scaleX_v;
						vec_x.z *= scaleX_v;
						vec_y.x *= scaleY_v;
						vec_y.y *= scaleY_v;
						vec_y.z *= scaleY_v;
						SetVtxPos(cur_idx, ref pos, ref vec_x, ref vec_y);
						SetVtxUV(uvs, cur_idx, ref ptcl_uv0, ref ptcl_uv1);
						// The blue-only plug color is written only when the plug or this part asks
						// for a color refresh.
						if ( update_color )
						{
							SetVtxColor(colors, cur_idx, ref color);
						}
						if ( --count == 0 ) break;
					}
				}
			}
		}
	}
}
}
