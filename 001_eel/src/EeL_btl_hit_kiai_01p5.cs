/*
 * Runs the same 16-slot, single-block quad pool: one emission every 8 frames and a 15-frame life.
 * Here each particle gets a random in-plane roll and a random peak size, and it grows from 0 to
 * full size at mid-life and shrinks back to 0. Update runs F_UpdatePtcls for timed emission and
 * slot claiming, which then runs F_UpdateMesh for aging, freeing and vertex writing. Update
 * finally copies m_verts and m_uvs into the mesh. Free slots are marked by frame ==
 * float.MaxValue, and use_count and m_active_num are kept in step with every claim and release.
 */
using UnityEngine;
using rhyme;

namespace eel
{
/*
EeL_btl_hit_kiai_01p5

発射位置:パーツ
発射方向:カメラ方向
発生頻度:8フレームで1個
発生時角度:乱数
発生時位置:完全パーティクル座標
発生時α:最大
発生時拡大率:0
最大拡大率:(1.25～1.75)
終了時拡大率:0
重力:なし
*/
internal class EeL_btl_hit_kiai_01p5 : rymFXParticle2Base
{
	public EeL_btl_hit_kiai_01p5()
	:base(5)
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
		InitMesh ( 16, new Color(1,1,1,1)*m_plug.real_color, uv );
		for(int i=0;i<1;i++)
			m_blocks[i]=new Block(i*64);	// 各ブロックは64頂点
	}

	private class Ptcl
	{
		public Vector3		pos;				// パーティクルの位置
		public Vector3		init_pos;
		/// <summary>
		/// The roll is set once at emission and reused unchanged every update to build the quad
		/// axes.
		/// </summary>
		public Quaternion	rot;			// 回転
		/// <summary>
		/// Per-particle peak size; the envelope in F_UpdateMesh multiplies it, so the quad is
		/// largest at mid-life.
		/// </summary>
		public float		scale_x;		// スケール
		public float		scale_y;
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
				// Emits one particle for each 8-frame deadline passed since the last update; a
				// deadline more than 15 frames overdue is skipped as already dead.
				for (;m_emit_frame <= 0.0f; m_emit_frame += 8)
				{
					// エミッターの状態を取得.
					float emit_frame = frame;
					float rate = emit_frame / m_plug.frame_num;

					float emit_frame_ = -m_emit_frame;
					if (emit_frame_ <= 15.0f)
					{
						// パーティクル作成
						Ptcl ptcl=null;	// 作成されるパーティクル 
						int find_x=m_find_x;
						int find_y=m_find_y;
						// Circular scan of at most 16 slots, starting from the saved cursor, for
						// one whose frame is float.MaxValue.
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
						// No free slot: the emission is lost while the timer keeps advancing.
						if(ptcl==null)
							continue;

						// The negative age flags the slot as newborn; F_UpdateMesh replaces it
						// with the positive overdue age.
						ptcl.frame = -emit_frame_;// 経過フレーム
						ptcl.init_pos = wpos;			// パーティクルを発生させる絶対位置

						ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0.0f;	// 位置（ローカル相対座標）
						// The random angle is passed as the first angle to QuaternionZXY, with the
						// other two set to zero.
						float ret1 = m_rand.GetFloatSymmetry(Mathf.PI*2.0f);
						rymUtil.QuaternionZXY(out ptcl.rot,ret1,0,0);		// 回転
						float ret2 = m_rand.GetFloatSymmetry(0.25f);
						// The peak size is 1.5 offset by the random value; x and y share it, so
						// the aspect ratio is kept.
						float lscale=1.5f+ret2;
						ptcl.scale_x = lscale;
						ptcl.scale_y = lscale;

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

		bool cur_play = elapsed_frame > 0.0f;

		Vector2 uv_min = new Vector2(0.0f, 0.0f);
		Vector2 uv_max = new Vector2(1.0f, 1.0f);
		Vector2 uv0 = new Vector2();
		Vector2 uv1 = new Vector2();

		Color real_color = new Color(m_plug.real_color.r,m_plug.real_color.g,m_plug.real_color.b,m_plug.real_color.a);
		// Vertex colors are rewritten only when the plug or this instance requests it, and then
		// with the plug color unmodified by age.
		bool update_color = m_plug.update_color || m_update_color;

		Quaternion rot=new Quaternion();
		Vector3 vsc = new Vector3(1,1,1);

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
								// Newborn slot: its age becomes the overdue time, so -1 becomes 1.
								elapsed=-ptcl.frame;
								ptcl.frame = elapsed;
							}
							// 終了チェック
							if(ptcl.frame>15.0f)
							{
								// After 15 frames the slot is released and its vertices cleared;
								// count is still decremented for the early-exit test.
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
						// For example, age 3.75 gives rate 0.25.
						float rate=elapsed*(1.0f/15.0f);

						// ビルボード
						{
							// The axes are rebuilt per particle from its own rotation, not shared
							// from the camera.
							rot	= ptcl.rot;
						}

						// 頂点計算
						{
							// 拡大
							// 0 -> 1 -> 0
							float vfTmp1,vfTmp2;
							{
								// Triangle envelope from 0 to 1 and back to 0 over the life. With
								// scale_x 1.6 and rate 0.25, rate_tmp is 0.5 and the size is 0.8.
								float rate_tmp=rate;
								if(rate_tmp<0.5f)
								{
									rate_tmp*=2.0f;
									vfTmp1 = rate_tmp;
									vfTmp2 = rate_tmp;
								}
								else
								{
									rate_tmp=(rate_tmp-0.5f)*2.0f;
									vfTmp1 = 1.0f + (-1.0f)*rate_tmp;
									vfTmp2 = 1.0f + (-1.0f)*rate_tmp;
								}
							}
							vsc.x = ptcl.scale_x * vfTmp1;
							vsc.y = ptcl.scale_y * vfTmp2;
						}

						// uv
						if((ptcl.unique&0x00010000)==0)
						{
							// Bits 16 and 17 of unique choose horizontal and vertical mirroring of
							// the texture.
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

						// Axes come from the particle's stored rotation, so they are recomputed
						// for every particle.
						Rot2VecBB(out plus_0, out plus_1, ref rot);

						// 回転設定
						wld_p.x -= view_p.x;
						wld_p.y -= view_p.y;
						wld_p.z -= view_p.z;

						float sx,sy;
						sx = vsc.x * scale.x;
						sy = vsc.y * scale.y;
						// The axes are scaled in place by the envelope size times the emitter
						// scale; Rot2VecBB refreshes them before the next particle uses them.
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
						if(update_color)
							SetVtxColor(colors, vtx_idx, ref real_color);

						// Stops once all counted live slots have been handled.
						if((--count)==0)
							break;
					}	//if (ptcl.frame != float.MaxValue)
				}	//for(int blk_no=15;blk_no>=0;blk_no--)
			}	//if(block.use_count>0)
		}	//foreach
	}
}
}
