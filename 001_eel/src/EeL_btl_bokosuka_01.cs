/*
 * Sets up an effect from the encoded string B and builds its parts by index in O, then defines
 * part 0: stretched quads that start on a small circle, move outward and fade over a fixed 10
 * frames. Update calls Update_, which spawns one particle per frame while the plug is enabled,
 * then UpdatePosition ages, retires and writes each live particle, and Update copies vertices and
 * UVs into the mesh. A free slot carries frame float.MaxValue, and the block counters,
 * m_active_num and the find cursor are shared between spawning and updating.
 */
using UnityEngine;
using rhyme;

namespace eel
{
[AddComponentMenu("EeL/EeL_btl_bokosuka_01")]
public class EeL_btl_bokosuka_01 : rymFXScript 
{
	static string B = "BQQAAzIAAzYAAzcAAzMAAjEAAjUAAjVjMgACMWMyAAIxAAAHZWZfbGluZV9kAAdlZl9mbGFyZV9kAAdlZl9zbW9rZV9hAAdlZl90ZXh0X2EAHgAAAAkAAAAUAAAAAwAAAAAAAAAAAAAAAAAAAAAAAAAOAAAA/////wAAAAAAAAEAECcDAAAAAAAAAIA/AAAAAAAAAAAQJwAAAAAAAAAAgD8AAAAAAAAAAPgqAQDeKwAABAAAAAAAAADNzEw+AABAPwAAgD8AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAABAPwAAAAAAAAAAAAAAAAAAQD8AAAAAAAAAAAAAAAAAAAAA4C4BAEQvAAAAAAAAAAAAAAEBAAAAgFVEAADwQwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAgD8AAIA/Fk4AABAnAAAAAAAAsKoqPwAAAAAAAAAA4C4EAKgvAAAAAAAAqC8BAAAAAACoLwIAAAAAAKgvAwAAAAAAFk4AABAnAAAAAAAAAACAPwAAAAAAAAAAyDIBACwzAAAAAAAAAQAAABZOAAAWTgAAsE8BAAAAAAABAAAAAAAAAAAAgD8AAAAAAAAAAAwABgBzZV84MDMAADB1AAA=";
	protected override void IS()
	{
		_init(B);
	}
	/// <summary>
	/// Maps a part index to its object; any index outside 0..3 gives null.
	/// </summary>
	protected override rymFXObject O(int i, object[] o)
	{
		switch ( i )
		{
		case 0: return new EeL_btl_bokosuka_01p0();
		case 1: return new EeL_btl_bokosuka_01p1();
		case 2: return new EeL_btl_bokosuka_01p2();
		case 3: return new EeL_btl_bokosuka_01p3();
		default: return null;
		}
	}
	public override uint GetStamp()
	{
		return 2014071712;
	}
	public override string GetName()
	{
		return "EeL_btl_bokosuka_01";
	}
}

class EeL_btl_bokosuka_01p0 : rymFXParticle2Base
{
	private class Ptcl 
	{
		public Vector3 pos;
		public Vector3 init_pos;
		public Vector3 speed;
		public Quaternion rot;
		public float scale_x;
		public float scale_y;
		public uint unique;
		public float frame=float.MaxValue;
	}

	private Block[] m_blocks = new Block[1];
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
	public EeL_btl_bokosuka_01p0() : base(1)
	{
	}
	public override void Init()
	{
		// m_max_ptcl_num is 10, while the block holds 16 slots.
		m_max_ptcl_num = 10;
		Vector2[] uvs = new Vector2[]{ 
			new Vector2(0.0f, 0.0f), new Vector2(0.0f, 0.0f), new Vector2(0.0f, 0.0f), new Vector2(0.0f, 0.0f) };
		InitMesh(16, new Color(1, 1, 1, 1) * m_plug.real_color, uvs);
		for ( int i=0; i<1; ++i )
		{
			m_blocks[i] = new Block(i*64);
		}
	}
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
			m_emit_frame -= elapsed_frame;
			if ( m_emit_frame <= 0 )
			{
				// エフェクト座標
				Vector3 ptcl_pos = m_plug.transform.position;
				while ( m_emit_frame <= 0 )
				{
					float local_frame_rate = (local_frame) / m_plug.frame_num;
					float particle_frame = -m_emit_frame;
					// The life is a fixed 10 frames, so a spawn more than 10 frames past due would
					// already be dead and is dropped.
					if ( particle_frame <= 10 )
					{
						// 空きを探す
						Ptcl ptcl = null;
						int find_x = m_find_x;
						int find_y = m_find_y;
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
							ptcl.frame = -particle_frame;
							ptcl.init_pos = ptcl_pos;
							// 円上に散らす
							{
								float angle = m_rand.GetFloat(rymMath.PI2);
								// Start point on a circle of radius 0.75 in the local XY plane.
								ptcl.pos.x = rymSinCos.Sin(angle) * (0.75f);
								ptcl.pos.y = rymSinCos.Cos(angle) * (0.75f);
								ptcl.pos.z = 0;
							}
							// 旋回
							{
								float angle = m_rand.GetFloatSymmetry(rymMath.PI2);
								rymUtil.QuaternionZXY(out ptcl.rot, angle, 0, 0);
								// The speed is the unit outward direction, so a particle moves one
								// unit per frame of age.
								ptcl.speed = ptcl.pos;
								ptcl.speed.Normalize();
							}
							float scale_x_work, scale_y_work;
							{
								// Width is around 25 and height around 250, giving tall, thin
								// streaks.
								scale_x_work = (25+m_rand.GetFloatSymmetry(12.5f));
								scale_y_work = (250+m_rand.GetFloatSymmetry(100));
							}
							ptcl.scale_x = scale_x_work;
							ptcl.scale_y = scale_y_work;
							ptcl.unique = m_rand.GetUIntMax();
						}
					}
					// A fixed 1-frame interval: one spawn for each elapsed frame while emission is
					// allowed.
					m_emit_frame += 1;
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
		bool lf_proc = (elapsed_frame>0);
		Vector2 uv0 = new Vector2(0.0f, 0.0f), uv1 = new Vector2(1.0f, 1.0f);
		Vector2 ptcl_uv0 = new Vector2();
		Vector2 ptcl_uv1 = new Vector2();
		// Red is taken once from the plug color; green, blue and alpha are recomputed per
		// particle, and setting m_update_color makes colors refresh every frame.
		Color color = m_plug.real_color, ptcl_color = new Color();
		ptcl_color.r = color.r;
		m_update_color = true;
		Quaternion ptcl_rot = new Quaternion();
		Vector3 ptcl_scale = new Vector3(1.0f, 1.0f, 1.0f);
		Vector2[] uvs = m_uvs;
		Color[] colors = m_colors;
		foreach ( Block block in m_blocks )
		{
			if ( block == null ) break;
			if ( block.use_count > 0 )
			{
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
								float next_frame = -ptcl.frame;
								frame_step = next_frame;
								ptcl.frame = next_frame;
							}
							// An expired slot gets its quad cleared and is marked free; the live
							// counters drop so the early break still works.
							if ( ptcl.frame > 10 )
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
								// frame*0.1 is the age as a fraction of the 10-frame life.
								local_frame_rate = (norm_frame) * 0.1f;
							}
							ptcl.pos.x += ptcl.speed.x * frame_step;
							ptcl.pos.y += ptcl.speed.y * frame_step;
							ptcl.pos.z += ptcl.speed.z * frame_step;
						}
						else
						{
							float norm_frame;
							norm_frame = ptcl.frame;
							local_frame_rate = (norm_frame) * 0.1f;
						}
						// 修飾
						{
							ptcl_rot = ptcl.rot;
							float scaleX, scaleY;
							{
								float angle = local_frame_rate;
								// Squared progress: the width grows from 0.2 to 1.0 times its base
								// and the height from 1 to 2 times; at t = 0.5 the square is 0.25,
								// giving 0.4 and 1.25.
								angle *= angle;
								scaleX = 0.2f + 0.8f*angle;
								scaleY = 1 + 1*angle;
							}
							ptcl_scale.x = ptcl.scale_x * scaleX;
							ptcl_scale.y = ptcl.scale_y * scaleY;
							{
								float ptcl_g, ptcl_b;
								float v1=local_frame_rate;
								float v0=1-v1;
								// Green fades linearly to zero, and blue fades from about half the
								// plug blue to zero.
								ptcl_g = (color.g*(v0));
								ptcl_b = (color.b*(0.50293468f+-0.50293468f*(v1)));
								ptcl_color.g = ptcl_g;
								ptcl_color.b = ptcl_b;
							}
							{
								float ptcl_a;
								float v1=local_frame_rate;
								// Alpha is 1 - t², so it stays high early and drops late; t = 0.5
								// gives 0.75 of the plug alpha.
								v1 *= v1;
								float v0=1-v1;
								ptcl_a = (color.a*(v0));
								ptcl_color.a = ptcl_a;
							}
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
							{
								// V always spans the full 0..1 texture; only U can be mirrored, by
								// bit 0x10000.
								ptcl_uv0.y = uv0.y;
								ptcl_uv1.y = uv1.y;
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
						// Position uses the current rotation from GetTRS, and offsetQ is
						// multiplied into the quad rotation, so live particles turn with the
						// effect.
						rotMatrix.GetRotate(out pos, ref pos);
						rymUtil.QuaternionMul(ref ptcl_rot, ref offsetQ);
						pos.x += offset.x;
						pos.y += offset.y;
						pos.z += offset.z;
						Rot2Vec(out vec_x, out vec_y, ref ptcl_rot);
						pos.x -= offset.x;
						pos.y -= offset.y;
						pos.z -= offset.z;
						float scaleX_v = ptcl_scale.x * trans.x, scaleY_v = ptcl_scale.y * trans.y;
						// Shifts the quad center along its own y axis by the scaled height, before
						// vec_y itself is scaled.
						float offseted = scaleY_v;
						pos.x += vec_y.x * offseted;
						pos.y += vec_y.y * offseted;
						pos.z += vec_y.z * offseted;
						vec_x.x *= scaleX_v;
						vec_x.y *= scaleX_v;
						vec_x.z *= scaleX_v;
						vec_y.x *= scaleY_v;
						vec_y.y *= scaleY_v;
						vec_y.z *= scaleY_v;
						SetVtxPos(cur_idx, ref pos, ref vec_x, ref vec_y);
						SetVtxUV(uvs, cur_idx, ref ptcl_uv0, ref ptcl_uv1);
						// Unlike the UVs, the fading color is written for every live particle each
						// frame.
						SetVtxColor(colors, cur_idx, ref ptcl_color);
						if ( --count == 0 ) break;
					}
				}
			}
		}
	}
}
}
