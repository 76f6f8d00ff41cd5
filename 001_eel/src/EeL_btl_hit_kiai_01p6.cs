/*
 * Runs a 16-slot, single-block pool of quads, emitted every 4 frames with a 12-frame life. Each
 * quad gets a random base roll and separate random width and height. It also spins from 0 to a
 * random angle over its life. Its color flashes up and then fades, with blue lasting longest.
 * Update calls F_UpdatePtcls, which spends the m_emit_frame timer and claims free slots from a
 * saved cursor, then calls F_UpdateMesh, which ages, frees and draws each live slot. The vertex
 * and UV arrays are then assigned to the mesh. A slot is free when its frame is float.MaxValue,
 * and use_count and m_active_num follow every claim and release.
 */
using UnityEngine;
using rhyme;

namespace eel
{
/*
EeL_btl_hit_kiai_01p6

発射位置:パーツ
発射方向:カメラ方向
発生頻度:4フレームで1個
発生時角度:乱数
発生時位置:完全パーティクル座標
発生時α:ギラギラ
発生時拡大率:(0.3～0.7)*0.8
終了時拡大率:(0.3～0.7)*0.8
重力:なし
*/
internal class EeL_btl_hit_kiai_01p6 : rymFXParticle2Base
{
	public EeL_btl_hit_kiai_01p6()
	:base(6)
	{
	}

	public override void Init()
	{
		m_max_ptcl_num=3;			// 最大パーティクル数
		Vector2[] uv=
		{
			new Vector2(0,0),
			new Vector2(0,0),
			new Vector2(0,0),
			new Vector2(0,0),
		};
		InitMesh ( 16, new Color(1,1,1,1)*m_plug.real_color, uv );
		// Each block covers 16 slots of 4 vertices, so block i starts at vertex i*64.
		for(int i=0;i<1;i++)
			m_blocks[i]=new Block(i*64);	// 各ブロックは64頂点
	}

	private class Ptcl
	{
		public Vector3		pos;				// パーティクルの位置
		public Vector3		init_pos;
		public Quaternion	rot;			// 回転
		public float		scale_x;		// スケール
		public float		scale_y;
		/// <summary>
		/// Start and end spin angles; the spin is interpolated between them across the life.
		/// </summary>
		public float		w0;
		public float		w1;
		public float		frame=float.MaxValue;			// 経過フレーム（float MaxValueの場合無効なパーティクル）
		public uint			unique=0;
	}
	private class Block
	{
		public int	use_count=0;
		public int	idx_top=0;
		public Ptcl[] ptcls;

		public Block(int idx)
		{
			idx_top=idx;
			ptcls=new Ptcl[16];
			for(int i=0;i<16;i++)
				ptcls[i]=new Ptcl();
		}
	}
	private Block[] m_blocks=new Block[1];

	public override void Update ( Camera camera, float elapsed_frame )
	{
		F_UpdatePtcls(elapsed_frame,m_fx.GetCurFrame(),true);
		m_mesh.vertices=m_verts;
		m_mesh.uv=m_uvs;
	}

	private void F_UpdatePtcls(float elapsed_frame, float cur_frame, bool enable_skip)
	{
		float frame = cur_frame - m_plug.start;
		bool enable = m_plug.IsEnable (cur_frame);

		// パーティクル発生
		if (enable&&CanEmit())
		{
			m_emit_frame -= elapsed_frame;
			if (m_emit_frame <= 0.0f)
			{
				Vector3 wpos = m_plug.transform.position;
				// One emission for each 4-frame deadline passed. For example, timer 1 and elapsed
				// 10 give -9 (emitted at age 9), -5 (age 5) and -1 (age 1), and then 3 ends the
				// loop.
				for (;m_emit_frame <= 0.0f; m_emit_frame += 4)
				{
					// エミッターの状態を取得.
					float emit_frame = frame;
					float rate = emit_frame / m_plug.frame_num;

					float emit_frame_ = -m_emit_frame;
					// A particle more than 12 frames overdue would already be dead, so it is not
					// created.
					if (emit_frame_ <= 12.0f)
					{
						// パーティクル作成
						Ptcl ptcl=null;	// 作成されるパーティクル 
						int find_x=m_find_x;
						int find_y=m_find_y;
						// Circular scan of at most 16 slots, starting from the saved cursor;
						// find_y wraps back to 0 because there is one block.
						for(int num=16;num>0;)
						{
							Block block=m_blocks[find_y];
							for(;find_x<16;find_x++,num--)
							{
								if (block.ptcls[find_x].frame == float.MaxValue)
								{
									ptcl=block.ptcls[find_x];
									block.use_count++;
									m_active_num++;
									m_find_x=find_x+1;
									m_find_y=find_y;
									num=0;
									break;
								}
							}
							find_x=0;
							if((++find_y)>=1)
								find_y=0;
						}
						m_find_x=find_x;
						m_find_y=find_y;
						// Pool full: the emission is dropped while the timer still advances.
						if(ptcl==null)
							continue;

						// The negative age marks the slot as newborn until F_UpdateMesh turns it
						// into the positive overdue age.
						ptcl.frame = -emit_frame_;// 経過フレーム
						ptcl.init_pos = wpos;			// パーティクルを発生させる絶対位置

						ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0.0f;	// 位置（ローカル相対座標）
						float ret1 = m_rand.GetFloatSymmetry(Mathf.PI*2.0f);
						rymUtil.QuaternionZXY(out ptcl.rot,ret1,0,0);		// 回転
						// Width and height are drawn separately, each 0.5 offset by its own random
						// value, so the aspect ratio varies per particle.
						float lscale_x=0.5f+m_rand.GetFloatSymmetry(0.2f);
						float lscale_y=0.5f+m_rand.GetFloatSymmetry(0.2f);
						ptcl.scale_x = lscale_x;
						ptcl.scale_y = lscale_y;

						ptcl.unique=m_rand.GetUIntMax();

						// The spin starts at 0 and ends at the random angle returned by
						// GetFloatSymmetry for π.
						ptcl.w0=0.0f;ptcl.w1 = m_rand.GetFloatSymmetry(3.1415926535897932f);
					}	//if(emit_frame_ <= 12.0f)
				}	//for (;m_emit_frame <= 0.0f; m_emit_frame += 4)
			}
		}

		F_UpdateMesh(elapsed_frame);
	}

	private void F_UpdateMesh(float elapsed_frame)
	{
		Vector3 view_p, wld_p, plus_0, plus_1, scale;
		Quaternion rot_q;
		rymMatrix3x3 mtx_rot;
		bool trs = GetTRS(out view_p, out rot_q, out scale, out mtx_rot, out wld_p, out plus_0, out plus_1);

		bool cur_play = elapsed_frame > 0.0f;

		Vector2 uv_min = new Vector2(0.0f, 0.0f);
		Vector2 uv_max = new Vector2(1.0f, 1.0f);
		Vector2 uv0 = new Vector2();
		Vector2 uv1 = new Vector2();
		Color real_color = m_plug.real_color;
		Color color = new Color();
		m_update_color = true;
		color.a = real_color.a;

		Quaternion rot=new Quaternion();
		Vector3 vsc = new Vector3(1.0f, 1.0f, 1.0f);

		Vector2[] uvs=m_uvs;
		Color[] colors=m_colors;

		// パーティクルの更新とレンダリング
		foreach(Block block in m_blocks)
		{
			if(block==null)
				break;
			if(block.use_count>0)
			{
				int count=block.use_count;
				for(int blk_no=15;blk_no>=0;blk_no--)
				{
					Ptcl ptcl=block.ptcls[blk_no];
					if (ptcl.frame != float.MaxValue)				// 無効なパーティクルは描画しない
					{
						// パーティクルの個別のパラメータを取得
						// 平面は4頂点１セット
						int vtx_idx=block.idx_top+(blk_no<<2);
						float elapsed;
						if(cur_play)
						{
							if(ptcl.frame >= 0.0f)
							{
								elapsed=elapsed_frame;
								ptcl.frame += elapsed;
							}
							else
							{
								// Newborn slot: its age becomes the overdue time, so -5 becomes 5.
								elapsed=-ptcl.frame;
								ptcl.frame = elapsed;
							}
							// 終了チェック
							if(ptcl.frame>12.0f)
							{
								// Past 12 frames the vertices are cleared and the slot is freed;
								// count still drops for the early exit.
								ClearVtx(vtx_idx);
								ptcl.frame = float.MaxValue;
								block.use_count--;
								m_active_num--;
								if((--count)==0)
									break;
								continue;
							}

							elapsed=ptcl.frame;
						}
						else
							elapsed=ptcl.frame;
						// For example, age 3 gives rate 0.25.
						float rate=elapsed*(1.0f/12.0f);

						// ビルボード
						{
							// The spin angle is linear in life; since w0 is 0 it equals w1*rate.
							// QuaternionMul then combines it with the base roll.
							float ang=ptcl.w0+(ptcl.w1-ptcl.w0)*rate;
							rymUtil.QuaternionZXY(out rot,ang,0,0);		// 回転
							rymUtil.QuaternionMul(ref rot,ref ptcl.rot);
						}

						// 頂点計算
						{
							// 拡大
							// 0.8 -> 1 -> 0.8
							float vfTmp1,vfTmp2;
							{
								// Envelope from 0.8 to 1 and back to 0.8. With scale_x 0.6 and
								// rate 0.25, the width is 0.6*0.9 = 0.54.
								float rate_tmp=rate;
								if(rate_tmp<0.5f)
								{
									rate_tmp*=2.0f;
									vfTmp1 = 0.8f + 0.2f*rate_tmp;
									vfTmp2 = 0.8f + 0.2f*rate_tmp;
								}
								else
								{
									rate_tmp=(rate_tmp-0.5f)*2.0f;
									vfTmp1 = 1.0f + (-0.2f)*rate_tmp;
									vfTmp2 = 1.0f + (-0.2f)*rate_tmp;
								}
							}
							vsc.x = ptcl.scale_x * vfTmp1;
							vsc.y = ptcl.scale_y * vfTmp2;

							// カラー計算
							// 0～0.2 -> 0->1
							// 0.2～0.5 -> 1->以下略
							// 以下略
							float vfTmp3,vfTmp4,vfTmp5;
							{
								// Over the first fifth of the life, all channels ramp from 0 to 1.
								// Up to mid-life, red and green fall to 0 while blue falls only to
								// 0.252446, and in the last half blue fades to 0. The factor
								// 3.333333333 maps 0.2 to 0.5 onto 0 to 1. For example, rate 0.35
								// gives red and green 0.5 and blue about 0.626.
								float rate_tmp=rate;
								if(rate_tmp<0.2f)
								{
									rate_tmp*=5.0f;
									vfTmp3 = rate_tmp;
									vfTmp4 = rate_tmp;
									vfTmp5 = rate_tmp;
								}
								else if(rate_tmp<0.5f)
								{
									rate_tmp=(rate_tmp-0.2f)*3.333333333f;
									vfTmp3 = 1.0f + -1.0f*rate_tmp;
									vfTmp4 = 1.0f + -1.0f*rate_tmp;
									vfTmp5 = 1.0f + -0.747554f*rate_tmp;
								}
								else
								{
									rate_tmp=(rate_tmp-0.5f)*2.0f;
									vfTmp3 = 0.0f;
									vfTmp4 = 0.0f;
									vfTmp5 = 0.252446f + -0.252446f*rate_tmp;
								}
							}
							// Alpha stays at real_color.a; only RGB is modulated by age.
							color.r = real_color.r * vfTmp3;
							color.g = real_color.g * vfTmp4;
							color.b = real_color.b * vfTmp5;
						}

						// uv
						if((ptcl.unique&0x00010000)==0)
						{
							// Bits 16 and 17 of unique swap the U and V ends, giving one of four
							// mirrorings per particle.
							uv0.x = uv_max.x;
							uv1.x = uv_min.x;
						}
						else
						{
							uv0.x = uv_min.x;
							uv1.x = uv_max.x;
						}

						if((ptcl.unique&0x00020000)==0)
						{
							uv0.y = uv_max.y;
							uv1.y = uv_min.y;
						}
						else
						{
							uv0.y = uv_min.y;
							uv1.y = uv_max.y;
						}

						// パーティクル座標→平面座標
						if(trs)
						{
							// pos stays zero after emission, so the quad is centred on the
							// transformed origin.
							wld_p.x = ptcl.pos.x * scale.x;
							wld_p.y = ptcl.pos.y * scale.y;
							wld_p.z = ptcl.pos.z * scale.z;
						}
						else
						{
							wld_p	= ptcl.pos;
						}
						// 回転設定
						mtx_rot.GetRotate(out wld_p, ref wld_p);
						wld_p.x += view_p.x;
						wld_p.y += view_p.y;
						wld_p.z += view_p.z;

						// The axes come from the spun rotation built above, so they differ per
						// particle and per update.
						Rot2VecBB(out plus_0, out plus_1, ref rot);

						// 回転設定
						wld_p.x -= view_p.x;
						wld_p.y -= view_p.y;
						wld_p.z -= view_p.z;

						float sx,sy;
						sx = vsc.x * scale.x;
						sy = vsc.y * scale.y;
						// The axes are scaled in place by the envelope size times the emitter
						// scale before the quad is written.
						plus_0.x *= sx;
						plus_0.y *= sx;
						plus_0.z *= sx;
						plus_1.x *= sy;
						plus_1.y *= sy;
						plus_1.z *= sy;
						// 座標の設定（時計周り(CW)が表、反時計周り(CCW)が裏）
						SetVtxPos(vtx_idx,ref wld_p,ref plus_0,ref plus_1);

						// uvの設定
						SetVtxUV(uvs, vtx_idx, ref uv0,ref uv1);

						// カラーの設定（想定外だが一応対応）
						SetVtxColor(colors, vtx_idx, ref color);

						// Stops once every counted live slot has been visited.
						if((--count)==0)
							break;
					}	//if (ptcl.frame != float.MaxValue)
				}	//for(int blk_no=15;blk_no>=0;blk_no--)
			}	//if(block.use_count>0)
		}	//foreach
	}
}
}
