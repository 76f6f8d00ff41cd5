/*
 * Drives a pool of 16 camera-facing quads in a single block. A new quad is spawned at the emitter
 * every 8 frames and each one lives 15 frames. Update calls F_UpdatePtcls, which spends the emit
 * timer m_emit_frame and claims free slots. That method then calls F_UpdateMesh, which ages each
 * live slot, frees expired ones and writes their four vertices. Update finally pushes the shared
 * vertex and UV arrays into the mesh. A slot is free when its frame is float.MaxValue, and
 * Block.use_count and m_active_num follow every claim and release made by the two methods.
 */
using UnityEngine;
using rhyme;

namespace eel
{
/*
EeL_btl_hit_kiai_01p4

発射位置:パーツ
発射方向:カメラ方向
発生頻度:8フレームで1個
発生時位置:完全パーティクル座標
発生時α:最大
発生時拡大率:1
終了時拡大率:1
重力:なし
*/
internal class EeL_btl_hit_kiai_01p4 : rymFXParticle2Base
{
	public EeL_btl_hit_kiai_01p4()
	:base(4)
	{
	}

	public override void Init()
	{
		m_max_ptcl_num=1;			// 最大パーティクル数
		Vector2[] uv=
		{
			new Vector2(0,0),
			new Vector2(0,0),
			new Vector2(0,0),
			new Vector2(0,0),
		};
		// The mesh is initialised with the count 16, matching the block's 16 slots; the zero UVs
		// here are replaced per particle, because F_UpdateMesh passes fresh UVs to SetVtxUV on
		// every update.
		InitMesh ( 16, new Color(1,1,1,1)*m_plug.real_color, uv );
		// Each slot takes 4 vertices, so a block spans 64 and block i starts at vertex i*64; with
		// one block that is vertex 0.
		for(int i=0;i<1;i++)
			m_blocks[i]=new Block(i*64);	// 各ブロックは64頂点
	}

	private class Ptcl
	{
		public Vector3 pos;				// パーティクルの位置
		public Vector3 init_pos;
		/// <summary>
		/// A negative value marks a slot claimed in this update whose age F_UpdateMesh has not yet
		/// resolved.
		/// </summary>
		public float	frame=float.MaxValue;			// 経過フレーム（float MaxValueの場合無効なパーティクル）
		public uint	unique=0;
	}
	private class Block
	{
		/// <summary>
		/// Counts the claimed slots. F_UpdateMesh skips the block when this is zero and stops
		/// scanning once it has visited this many live slots.
		/// </summary>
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
				// Catches up on every emission due since the last update: each pass emits one
				// particle and moves the deadline 8 frames later. Example: timer 3 and elapsed 20
				// give -17, which is skipped because it is past the 15-frame life. Then -9 and -1
				// are emitted with ages 9 and 1, and 7 ends the loop.
				for (;m_emit_frame <= 0.0f; m_emit_frame += 8)
				{
					// エミッターの状態を取得.
					float emit_frame = frame;
					float rate = emit_frame / m_plug.frame_num;

					float emit_frame_ = -m_emit_frame;
					if (emit_frame_ <= 15.0f)
					{
						// パーティクル作成
							Ptcl ptcl = null;	// 作成されるパーティクル 
							// Scans at most 16 slots, starting from the saved cursor and wrapping
							// through the blocks; with a single block, find_y returns to 0.
							int find_x=m_find_x;
							int find_y=m_find_y;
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
							// Pool full: this emission is dropped, but the timer still advances.
							if(ptcl==null)
								continue;

							// The age is stored negated so that F_UpdateMesh can tell a newborn
							// slot from an aging one; it turns this into the positive overdue age
							// instead of adding elapsed_frame.
							ptcl.frame = -emit_frame_;// 経過フレーム
							ptcl.init_pos = wpos;			// パーティクルを発生させる絶対位置

							ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0.0f;	// 位置（ローカル相対座標）

							// Two bits of this random value later pick the UV mirroring of the
							// quad.
							ptcl.unique=m_rand.GetUIntMax();
					}	//if(emit_frame_ <= 15.0f)
				}	//for (;m_emit_frame <= 0.0f; m_emit_frame += 8)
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

		// With no positive elapsed time, particles are drawn at their stored age and are neither
		// aged nor expired.
		bool cur_play = elapsed_frame > 0.0f;

		Vector2 uv_min = new Vector2(0.0f, 0.0f);
		Vector2 uv_max = new Vector2(1.0f, 1.0f);
		Vector2 uv0 = new Vector2();
		Vector2 uv1 = new Vector2();
		Color real_color = m_plug.real_color;
		Color color = new Color();
		m_update_color = true;
		color.a = real_color.a;
		Vector3 bb_0, bb_1;
		// The billboard axes depend only on the camera rotation, so they are computed once per
		// call and copied for each particle below.
		Quaternion bb_rot = rymFXObject._cam_rot * new Quaternion(0.0f, 0.0f, 0.0f, 1.0f);
		Rot2Vec(out bb_0, out bb_1, ref bb_rot);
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
				// Walks the slots from 15 down to 0. Slot n owns vertices idx_top+4n through
				// idx_top+4n+3, so slot 15 uses vertices 60 to 63.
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
								// Newborn slot: its age becomes how overdue its emission was, so
								// -9 becomes 9.
								elapsed=-ptcl.frame;
								ptcl.frame = elapsed;
							}
							// 終了チェック
							if(ptcl.frame>15.0f)
							{
								// Past 15 frames the vertices are cleared, the slot is freed and
								// both counters drop; count is still decremented so the scan can
								// stop early.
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
						// Normalised life from 0 to 1; for example, age 6 gives 0.4.
						float rate=elapsed*(1.0f/15.0f);

						// ビルボード
						{
							// Fresh copies are needed because plus_0 and plus_1 are scaled in
							// place further down.
							plus_0 = bb_0;
							plus_1 = bb_1;
						}

						// 頂点計算
						{
							// 拡大
							// 0.5 -> 1 -> 0.5
							float vfTmp1,vfTmp2;
							{
								// The envelope rises from 0.5 to 1 over the first half of the life
								// and falls back, and it is doubled below. Age 3.75 gives rate
								// 0.25, so the envelope is 0.75 and the size 1.5.
								float rate_tmp=rate;
								if(rate_tmp<0.5f)
								{
									rate_tmp*=2.0f;
									vfTmp1 = 0.5f + 0.5f*rate_tmp;
									vfTmp2 = 0.5f + 0.5f*rate_tmp;
								}
								else
								{
									rate_tmp=(rate_tmp-0.5f)*2.0f;
									vfTmp1 = 1.0f + (-0.5f)*rate_tmp;
									vfTmp2 = 1.0f + (-0.5f)*rate_tmp;
								}
							}
							vsc.x = 2 * vfTmp1;
							vsc.y = 2 * vfTmp2;

							// カラー計算
							// 0～0.5 -> 0->0.252446
							// 0.5～0.75 -> 0.252446
							// 0.75～1 -> 0.252446->0
							float vfTmp3,vfTmp4,vfTmp5;
							{
								// The RGB multiplier ramps from 0 to 0.252446 by mid-life, holds
								// there until 0.75, then falls to 0, while alpha stays at
								// real_color.a. For example, rate 0.25 gives 0.126223.
								float rate_tmp=rate;
								if(rate_tmp<0.5f)
								{
									rate_tmp*=2.0f;
									vfTmp3 = 0.252446f * rate_tmp;
									vfTmp4 = 0.252446f * rate_tmp;
									vfTmp5 = 0.252446f * rate_tmp;
								}
								else if(rate_tmp<0.75f)
								{
									rate_tmp=(rate_tmp-0.5f)*4.0f;
									vfTmp3 = 0.252446f;
									vfTmp4 = 0.252446f;
									vfTmp5 = 0.252446f;
								}
								else
								{
									rate_tmp=(rate_tmp-0.75f)*4.0f;
									vfTmp3 = 0.252446f + (-0.252446f)*rate_tmp;
									vfTmp4 = 0.252446f + (-0.252446f)*rate_tmp;
									vfTmp5 = 0.252446f + (-0.252446f)*rate_tmp;
								}
							}
							color.r = real_color.r * vfTmp3;
							color.g = real_color.g * vfTmp4;
							color.b = real_color.b * vfTmp5;
						}

						// uv
						if((ptcl.unique&0x00010000)==0)
						{
							// Bit 16 of unique swaps the U ends and bit 17 swaps the V ends, so
							// each particle is drawn with one of four mirrorings.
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
							// pos is set to zero at emission and never changed in this class, so
							// the quad is centred on the transformed origin.
							wld_p.x = ptcl.pos.x * scale.x;
							wld_p.y = ptcl.pos.y * scale.y;
							wld_p.z = ptcl.pos.z * scale.z;
						}
						else
						{
							wld_p	= ptcl.pos;
						}
						mtx_rot.GetRotate(out wld_p, ref wld_p);
						wld_p.x += view_p.x;
						wld_p.y += view_p.y;
						wld_p.z += view_p.z;
						wld_p.x -= view_p.x;
						wld_p.y -= view_p.y;
						wld_p.z -= view_p.z;

						float sx,sy;
						sx = vsc.x * scale.x;
						sy = vsc.y * scale.y;
						// The axes are scaled by the envelope size times the emitter scale before
						// SetVtxPos builds the quad from wld_p and the two axes.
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

						// Stops once every counted live slot has been handled, skipping the
						// remaining free slots.
						if((--count)==0)
							break;
					}	//if (ptcl.frame != float.MaxValue)
				}	//for(int blk_no=15;blk_no>=0;blk_no--)
			}	//if(block.use_count>0)
		}	//foreach
	}
}
}
