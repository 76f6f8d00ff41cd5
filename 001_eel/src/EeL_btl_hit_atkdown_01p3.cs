/*
 * Spawns bursts of up to 8 particles every 15 frames while the plug is enabled, placed on a 240°
 * arc of radius 0.75 in the emitter's XY plane. Each particle moves outward at a constant 0.04 per
 * frame, drifts along an offset with a constant part and an accelerating part, and is removed once
 * its frame passes 12. Update calls Update_part to spawn and advance particles, then assigns
 * m_verts and m_uvs to m_mesh. Each particle is drawn as a camera-facing quad stretched along its
 * travel. The quad grows over its life while its RGB fades from tinted plug color to zero. Slots
 * live in one Blocks of 16, and frame float.MaxValue marks a free slot.
 */
using System;
using UnityEngine;
using rhyme;

namespace eel
{
/*------------------------------------------------------------*/

//	[FXバトル]攻撃力デバフ  - 03 - 
internal class EeL_btl_hit_atkdown_01p3 : rhyme.rymFXParticle2Base
{
	public EeL_btl_hit_atkdown_01p3() : base(3)
	{
	}

	//==============================
	//	メソッド
	//==============================
	public override void Init()
	{
		m_max_ptcl_num = 8;//(uint)全パーティクルの最大数

		Vector2[] t_uv_list = {
			new Vector2(), new Vector2(), new Vector2(), new Vector2()
		};

		this.InitMesh(16, new Color(1f, 1f, 1f, 1f) * m_plug.real_color, t_uv_list);//(uint)全パーティクルの最大数, (Color)vertex-color, (Vector2[])uv

		for(int i = 0; i < m_blocks.Length; ++i)
		{
			// Block i starts at vertex i*64 (16 particles × 4 vertices).
			m_blocks[i] = new Blocks(i * 64);
		}
	}

	private Blocks[]	m_blocks = new Blocks[1];		// Ptcls ブロック: 1ブロック / 16ptcl

	public override void Update(Camera camera,
								float elapsed_frame)
	{
		this.Update_part(elapsed_frame,
						m_fx.GetCurFrame(),
						true);

		// メッシュの更新
		m_mesh.vertices = m_verts;
		m_mesh.uv		= m_uvs;
	}

	//生成と更新
	private void Update_part(float elapsed_frame,
							float cur_frame,
							bool enable_skip)
	{
		if (m_plug.IsEnable(cur_frame) && this.CanEmit())
		{
			m_emit_frame -= elapsed_frame;
			if (m_emit_frame <= 0f)
			{
				Vector3			emit_pos	= m_plug.transform.position;
				Quaternion		emit_rot	= m_plug.transform.rotation;
				rymMatrix3x3	emit_m3;
				emit_m3 = new rymMatrix3x3();
				emit_m3.FromQuaternion(ref emit_rot);
				Vector3			emit_scl	= m_plug.transform.lossyScale;

				// 等倍の場合はスケールを掛けない
				if (Mathf.Abs(1f - emit_scl.x) < 1e-06f &&
					Mathf.Abs(1f - emit_scl.y) < 1e-06f &&
					Mathf.Abs(1f - emit_scl.z) < 1e-06f)
				{
					// float.MaxValue in emit_scl.x marks a unit scale, so per-particle scaling is
					// skipped.
					emit_scl.x = float.MaxValue;
				}

				// Each pass is one owed burst, followed by +15; a large elapsed_frame can yield
				// several bursts, and bursts more than 12 frames late are skipped because their
				// particles would already be past their life.
				while (m_emit_frame <= 0f)
				{
					int emit_num	= 8;
					float over		= -m_emit_frame;
					if (over <= 12f)
					{
						// Up to 8 particles per burst; a failed slot search still uses up one of
						// the 8 turns.
						for (; emit_num > 0; --emit_num)
						{
							// 空きptclを探す
							Ptcl ptcl		= null;
							int find_x		= m_find_x;
							int find_y		= m_find_y;
							int rest		= 16;
							while (rest > 0)
							{
								Blocks blk = m_blocks[find_y];
								while (find_x < 16)
								{
									if (blk.ptcls[find_x].frame == float.MaxValue)
									{
										ptcl = blk.ptcls[find_x];
										++blk.use_count;
										++m_active_num;
										m_find_x	= find_x + 1;
										m_find_y	= find_y;
										rest		= 0;
										break;
									}
									++find_x;
									--rest;
								}
								find_x = 0;
								if (++find_y >= m_blocks.Length)
								{
									find_y = 0;
								}
							}
							// After a hit the break falls through to the block advance, so the
							// cursor saved here is slot 0 of the next block.
							m_find_x = find_x;
							m_find_y = find_y;
							if (ptcl == null) continue;

							// All particles of one burst share the same lateness.
							ptcl.frame		= -over;
							ptcl.init_pos	= emit_pos;

							// fv0 (0,0,-0.02) is an acceleration and fv1 (0,0,-0.2) a constant
							// velocity, both rotated to the emitter at spawn time and scaled by
							// its lossy scale unless that scale is 1.
							emit_m3.GetRotate(out ptcl.fv0, 0f, 0f, -0.02f);
							if (emit_scl.x != float.MaxValue)
							{
								ptcl.fv0.x *= emit_scl.x;
								ptcl.fv0.y *= emit_scl.y;
								ptcl.fv0.z *= emit_scl.z;
							}

							emit_m3.GetRotate(out ptcl.fv1, 0f, 0f, -0.2f);
							if (emit_scl.x != float.MaxValue)
							{
								ptcl.fv1.x *= emit_scl.x;
								ptcl.fv1.y *= emit_scl.y;
								ptcl.fv1.z *= emit_scl.z;
							}

							// 円弧上の初期位置
							float ang		= m_rand.GetFloat(4.18879f) - 2.094395f;
							ptcl.pos.x		= rymSinCos.Sin(ang) * 0.75f;
							ptcl.pos.y		= rymSinCos.Cos(ang) * 0.75f;
							ptcl.pos.z		= 0f;

							ptcl.speed		= ptcl.pos;
							ptcl.speed.Normalize();
							// Outward direction scaled to 0.04 units per frame.
							ptcl.speed.x	= ptcl.speed.x * 0.04f;
							ptcl.speed.y	= ptcl.speed.y * 0.04f;
							ptcl.speed.z	= ptcl.speed.z * 0.04f;

							float rnd		= m_rand.GetFloatSymmetry(0.1f);
							// One random value for both axes keeps length minus width fixed at
							// 0.25.
							ptcl.scale_x	= 0.75f + rnd;
							ptcl.scale_y	= 1f + rnd;

							// Only bit 16 is read, for U mirroring.
							ptcl.unique		= m_rand.GetUIntMax();

							ptcl.prev_pos.x	= float.MaxValue;
							ptcl.move_dir.x	= float.MaxValue;
						}
					}
					// Advances whether or not the burst was emitted.
					m_emit_frame += 15f;
				}
			}
		}

		this.Update_ptcls(elapsed_frame);
	}

	//パーティクル更新
	private void Update_ptcls(float elapsed_frame)
	{
		//<rhyme.rymFXParticle2Base用の in/out 変数>
		Vector3			init_pos, scl;
		Quaternion		init_rot;
		rymMatrix3x3	m3;

		Vector3 up, dir0, dir1;
		bool get_trs = this.GetTRS( out init_pos,
									out init_rot,
									out scl,		// ここは true　のときしか使用しない
									out m3,
									out up,
									out dir0,
									out dir1);

		var i_update	= elapsed_frame > 0.0f;

		// uv
		//----------
		var uv00		= new Vector2(0f, 1f);
		var uv11		= new Vector2(1f, 0f);
		var uv0			= new Vector2();
		var uv1			= new Vector2();

		// color
		//-------------------
		var color_org	= m_plug.real_color;
		var color		= new Color(); 
		m_update_color	= true;

		color.a			= color_org.a;

		var scale		= new Vector3(1f, 1f, 1f);

		var a_uv		= m_uvs;
		var a_color		= m_colors;

		foreach (Blocks blocks in m_blocks)
		{
			if (blocks == null) break;
			int n_use	= blocks.use_count;		// ブロックの同時使用数
			if (n_use <= 0) continue;			// ブロック内に使用中のptclが無い時は次のブロックへ

			for(int i = 15; i >= 0; --i)
			{
				var ptcl	= blocks.ptcls[i];
				if (ptcl.frame != float.MaxValue)
				{
					// vtx-id
					//------------
					int v_id	= blocks.idx_top + (i << 2);

					// update
					//------------
					float t;

					if (i_update)
					{
						float diff;

						// A negative frame is a pending late spawn; the first update jumps
						// straight to its lateness instead of adding elapsed_frame.
						if (ptcl.frame >= 0f)
						{
							diff			= elapsed_frame;
							ptcl.frame		+= diff;
						}
						else
						{
							diff			= -ptcl.frame;
							ptcl.frame		= diff;
						}

						// 終了と判断した場合は消す
						//------------
						var t_frame		= ptcl.frame;
						// Fixed lifetime of 12 frames; 0.083333 ≈ 1/12 maps frame 0..12 to t
						// 0..≈1.
						if (t_frame > 12f)
						{
							// 描画を消す
							this.ClearVtx(v_id);

							// 死に値を入れてあげて処理対象から外す.2重消去防止
							ptcl.frame		= float.MaxValue;

							// blockの使用数を減らす
							--blocks.use_count;

							// 今生成されているparticleの数を減らす
							--m_active_num;

							if (--n_use == 0) break;
							continue;
						}

						t			= t_frame * 0.083333f;

						// position は更新
						var act_speed	= ptcl.speed * diff;
						ptcl.pos.x += act_speed.x;
						ptcl.pos.y += act_speed.y;
						ptcl.pos.z += act_speed.z;
					}
					else
					{
						t			= ptcl.frame * 0.083333f;
					}

					// ポリゴンの作成
					float scl_x	= ptcl.scale_x;
					float scl_y	= ptcl.scale_y;

					// Width grows from 0.25 to 1.0 and length from 0.4 to 2.5 times the spawn
					// scale over the life.
					float grow_x	= 0.25f + 0.75f * t;
					float grow_y	= 0.4f + 2.1f * t;

					scale.x	= scl_x * grow_x;
					scale.y = scl_y * grow_y;

					// color
					float tmp1, tmp2, tmp4;
					float tmp3 = t;

					// Two linear segments. In the first half red goes 1→0.315068, green 0.252446→0
					// and blue 0.502935→0. In the second half red goes 0.315068→0 while green and
					// blue stay 0. At t = 0.25 the factors are 0.657534, 0.126223, 0.251468.
					if(tmp3 < 0.5f)
					{
						tmp3 *= 2f;

						tmp1	= 1f - 0.684932f * tmp3;
						tmp2	= 0.252446f - 0.252446f * tmp3;
						tmp4	= 0.502935f - 0.502935f * tmp3;
					}
					else
					{
						tmp3	= (tmp3-0.5f)*2f;

						tmp1	= 0.315068f - 0.315068f * tmp3;
						tmp2	= 0f;
						tmp4	= 0f;
					}

					var r		= color_org.r * tmp1;
					var g		= color_org.g * tmp2;
					var b		= color_org.b * tmp4;

					color.r		= r;
					color.g		= g;
					color.b		= b;

					// uv-assign
					//------------

					if ((ptcl.unique & (1 << 16)) == 0)
					{
						// Bit 16 clear mirrors U.
						uv0.x	= uv11.x;
						uv1.x	= uv00.x;
					}
					else
					{
						uv0.x	= uv00.x;
						uv1.x	= uv11.x;
					}

					// V always runs from 1 to 0 over the whole texture; no atlas animation is used
					// here.
					uv0.y		= uv00.y;
					uv1.y		= uv11.y;

					// rot, pos-------->
					var ptcl_pos	= ptcl.pos;

					// scale: 親エミッタの scale にあわせる
					// rot
					//------------
					if (get_trs)
					{
						ptcl_pos.x *= scl.x;
						ptcl_pos.y *= scl.y;
						ptcl_pos.z *= scl.z;
					}
					m3.GetRotate(out ptcl_pos,
								ref ptcl_pos);

					// position
					//------------
					ptcl_pos.x	+= init_pos.x;
					ptcl_pos.y	+= init_pos.y;
					ptcl_pos.z	+= init_pos.z;

					// fall pos-offset
					float tmp5, tmp6, tmp7;
					float ptcl_frame	= ptcl.frame;

					// Offset is tri(frame)·fv0 + frame·fv1; frame 4 gives 10·fv0 + 4·fv1.
					tmp7		= (ptcl_frame*0.5f)*(ptcl_frame+1f);
					tmp5		= tmp7*ptcl.fv0.x;
					ptcl_pos.x	+= tmp5;
					tmp6		= tmp7*ptcl.fv0.y;
					ptcl_pos.y	+= tmp6;
					tmp7		= tmp7*ptcl.fv0.z;
					ptcl_pos.z	+= tmp7;

					tmp5		= ptcl_frame*ptcl.fv1.x;
					ptcl_pos.x	+= tmp5;
					tmp6		= ptcl_frame*ptcl.fv1.y;
					ptcl_pos.y	+= tmp6;
					tmp7		= ptcl_frame*ptcl.fv1.z;
					ptcl_pos.z	+= tmp7;

					// vertex-set---------->
					// 前回位置がない場合は設定して終わり
					if (ptcl.prev_pos.x == float.MaxValue)
					{
						// 前回位置を作成
						ptcl.prev_pos		= ptcl_pos - init_pos;

						// The first drawn frame only records the position relative to the emitter;
						// no vertices are written.
						if (--n_use == 0) break;
						continue;
					}

					// 移動方向の設定
					// 向きを求める
					float len_sq;

					// Relative to init_pos, so emitter motion does not count as particle travel.
					tmp5		= ptcl_pos.x - init_pos.x - ptcl.prev_pos.x;
					tmp6		= ptcl_pos.y - init_pos.y - ptcl.prev_pos.y;
					tmp7		= ptcl_pos.z - init_pos.z - ptcl.prev_pos.z;
					len_sq		= tmp5 * tmp5 + tmp6 * tmp6 + tmp7 * tmp7;
					dir0.x		= tmp5;
					dir0.y		= tmp6;
					dir0.z		= tmp7;

					// 十分に動いていない場合は前回のを使用する
					if (len_sq > 0.0001f)
					{
						// Only travel longer than 0.01 refreshes direction and prev_pos; smaller
						// steps reuse move_dir and accumulate.
						len_sq		= 1f / Mathf.Sqrt(len_sq);
						tmp5		= tmp5 * len_sq;
						tmp6		= tmp6 * len_sq;
						tmp7		= tmp7 * len_sq;

						dir0.x		= tmp5;
						dir0.y		= tmp6;
						dir0.z		= tmp7;
						ptcl.move_dir	= dir0;

						ptcl.prev_pos	= ptcl_pos - init_pos;
					}
					else if (ptcl.move_dir.x != float.MaxValue)
					{
						// 移動方向は前回の値を使用する
						dir0		= ptcl.move_dir;
					}
					else
					{
						// 移動方向が求められない
						if (--n_use == 0) break;
						// With no stored direction yet the particle is skipped this frame.
						continue;
					}

					// 移動方向が0の場合
					if (dir0.x == 0f && dir0.y == 0f && dir0.z == 0f)
					{
						up			= rymFXObject._cam_right;
					}
					else
					{

						// カメラの方向vとの外積 < ビルボードの場合
						tmp5		= rymFXObject._cam_pos.x - ptcl_pos.x;
						tmp6		= rymFXObject._cam_pos.y - ptcl_pos.y;
						tmp7		= rymFXObject._cam_pos.z - ptcl_pos.z;

						// Cross product of travel and the vector to the camera gives a width axis
						// facing the camera.
						up.x		= dir0.y * tmp7 - tmp6 * dir0.z;
						up.y		= dir0.z * tmp5 - tmp7 * dir0.x;
						up.z		= dir0.x * tmp6 - tmp5 * dir0.y;

						up.Normalize();
					}

					// Vertices are written relative to init_pos.
					ptcl_pos.x 	-= init_pos.x;
					ptcl_pos.y 	-= init_pos.y;
					ptcl_pos.z 	-= init_pos.z;

					// shape---->
					var ps_x	= scale.x * scl.x;
					var ps_y	= scale.y * scl.y;
					up.x		= up.x * ps_x;
					up.y		= up.y * ps_x;
					up.z		= up.z * ps_x;

					float tmp;
					// Before dir0 is scaled, the centre is pushed 0.6 of the scaled length forward
					// along the travel direction.
					tmp			= 0.6f * ps_y;
					ptcl_pos.x 	+= dir0.x * tmp;
					ptcl_pos.y 	+= dir0.y * tmp;
					ptcl_pos.z 	+= dir0.z * tmp;

					dir0.x		= dir0.x * ps_y;
					dir0.y		= dir0.y * ps_y;
					dir0.z		= dir0.z * ps_y;

					SetVtxPos(v_id, ref ptcl_pos, ref up, ref dir0);

					SetVtxUV(a_uv, v_id, ref uv0, ref uv1);

					SetVtxColor(a_color, v_id, ref color);

					if (--n_use == 0) break;
				}
			}
		}
	}




	//==============================
	//	内部クラス
	//==============================
	//<クラスPtcl>
	private class Ptcl
	{
		/// <summary>
		/// float.MaxValue marks a free slot; negative marks a pending late spawn.
		/// </summary>
		public float		frame = float.MaxValue;//経過フレーム

		public Vector3		pos;

		public Vector3		init_pos;

		public Vector3		speed;

		public float		scale_x;//横方向の拡大
		public float		scale_y;//縦方向の拡大

		public uint			unique;

		public Vector3		prev_pos;//前回の座標
		public Vector3		move_dir;//移動方向

		/// <summary>
		/// fv0 is an acceleration and fv1 a constant velocity for the offset, both fixed at spawn
		/// time.
		/// </summary>
		public Vector3		fv0;
		public Vector3		fv1;
	}

	//<クラスBlocks>
	private class Blocks
	{
		public int	use_count	= 0;//ブロックの同時使用数

		public int	idx_top		= 0;//先頭の頂点id

        /// <summary>
        /// 16 slots per block, matching the 16 scanned when spawning.
        /// </summary>
        public Ptcl[] ptcls = new Ptcl[16];

		public Blocks(int idx)
		{
			idx_top = idx;
			for(int i = 0; i < 16; ++i){ ptcls[i] = new Ptcl(); }
		}
	}
}
}
