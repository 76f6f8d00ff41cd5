/*
 * Runs a small particle effect. While the plug is enabled and emission is allowed, one particle is
 * spawned every 2 frames at a random point on a sphere of radius 0.75 around the plug. Each
 * particle flies outward with an easing-out speed and drifts along an accelerating offset. It is
 * drawn as a camera-facing quad stretched along its direction of travel, animated through a 4x4
 * texture atlas. Update runs Update_part, which spawns and then calls Update_ptcls, and afterwards
 * assigns m_verts and m_uvs to m_mesh. Particles live in one Blocks of 16 slots, and
 * m_find_x/m_find_y hold where the next free-slot search starts.
 */
using System;
using UnityEngine;
using rhyme;

namespace eel
{
/*------------------------------------------------------------*/

//	[FXバトル]攻撃力デバフ  - 02 - 
internal class EeL_btl_hit_atkdown_01p2 : rhyme.rymFXParticle2Base
{
	public EeL_btl_hit_atkdown_01p2() : base(2)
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

		// Each block owns 16 particles of 4 vertices each, so block i starts at vertex i*64; with
		// the single block here idx_top is 0.
		for (int i = 0; i < m_blocks.Length; ++i) { m_blocks[i] = new Blocks(i * 64); }
	}

	/// <summary>
	/// Origins of the 16 cells of a 4x4 atlas, read left to right from the top row down;
	/// Update_ptcls picks one by particle age, so the animation plays through all cells once per
	/// lifetime.
	/// </summary>
	private static Vector2[] ms_uvs = {
		new Vector2(0f, 3f / 4f), new Vector2(1f / 4f, 3f / 4f), new Vector2(2f / 4f, 3f / 4f), new Vector2(3f / 4f, 3f / 4f),//[0]～[3]
		new Vector2(0f, 2f / 4f), new Vector2(1f / 4f, 2f / 4f), new Vector2(2f / 4f, 2f / 4f), new Vector2(3f / 4f, 2f / 4f),//[4]～[7]
		new Vector2(0f, 1f / 4f), new Vector2(1f / 4f, 1f / 4f), new Vector2(2f / 4f, 1f / 4f), new Vector2(3f / 4f, 1f / 4f),//[8]～[11]
		new Vector2(0f, 0f / 4f), new Vector2(1f / 4f, 0f / 4f), new Vector2(2f / 4f, 0f / 4f), new Vector2(3f / 4f, 0f / 4f)//[12]～[15]
	};

	private Blocks[]	m_blocks = new Blocks[1];		// Ptcls ブロック: 1ブロック / 16ptcl

	public override void Update(Camera camera,
								float elapsed_frame)
	{
		// Spawning and simulation finish before the arrays are assigned to the mesh, so the
		// vertices and UVs written this frame are the ones assigned.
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
		// Only spawning depends on the plug being enabled and CanEmit; Update_ptcls runs below
		// either way, so live particles keep moving and dying.
		if (m_plug.IsEnable(cur_frame) && this.CanEmit())
		{
			// m_emit_frame counts down to the next spawn; once it reaches zero or below, the loop
			// spawns one particle per 2 frames owed.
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
					// float.MaxValue in emit_scl.x marks a unit scale, so the per-particle
					// multiply below is skipped.
					emit_scl.x = float.MaxValue;
				}

				// Each pass spawns one particle and adds 2 frames; e.g. m_emit_frame = -3.5 gives
				// spawns with over = 3.5 and 1.5, then stops at 0.5.
				for (; m_emit_frame <= 0f; m_emit_frame += 2f)
				{
					float over	= -m_emit_frame;
					float life	= 24f + m_rand.GetFloatSymmetry(8f);
					// A spawn already later than its own lifetime is dropped instead of being
					// created dead.
					if (over <= life)
					{
						// 空きptclを探す
						Ptcl ptcl		= null;
						int find_x		= m_find_x;
						int find_y		= m_find_y;
						// Scan at most 16 slots from the saved cursor, wrapping across blocks, for
						// one whose frame holds the float.MaxValue free marker.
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
						// After a hit the break still falls through to the reset to slot 0 and the
						// block advance, so the cursor saved here is slot 0 of the next block
						// (block 0 again with one block).
						m_find_x = find_x;
						m_find_y = find_y;
						// With no free slot the spawn is skipped, but m_emit_frame still advances
						// by 2.
						if (ptcl == null) continue;

						ptcl.life		= life;
						// A negative frame records how late the spawn is; Update_ptcls turns it
						// into the first step so late particles catch up.
						ptcl.frame		= -over;
						ptcl.init_pos	= emit_pos;

						// fv0 is the per-frame acceleration of the fall offset, rotated to the
						// emitter's orientation at spawn time and scaled by its lossy scale unless
						// that scale is 1.
						emit_m3.GetRotate(out ptcl.fv0, 0f, -0.01f, -0.001f);
						if (emit_scl.x != float.MaxValue)
						{
							ptcl.fv0.x *= emit_scl.x;
							ptcl.fv0.y *= emit_scl.y;
							ptcl.fv0.z *= emit_scl.z;
						}

						// 球面上の初期位置
						float sin_h, cos_h;
						// Horizontal angle centred on zero by subtracting π/2.
						rymSinCos.Get(m_rand.GetFloat(3.141592f) - 1.570796f, out sin_h, out cos_h);
						// Non-negative draws map to sqrt(v)·π/2 and negative ones to π −
						// sqrt(−v)·π/2, putting the two signs on opposite sides of the equator at
						// π/2.
						float ang_v = m_rand.GetFloatSymmetry();
						if (ang_v >= 0f)
						{
							ang_v = rymUtil.FastSqrt(ang_v) * 1.570796f;
						}
						else
						{
							ang_v = 3.141593f - rymUtil.FastSqrt(-ang_v) * 1.570796f;
						}
						float sin_v, cos_v;
						rymSinCos.Get(ang_v, out sin_v, out cos_v);

						ptcl.pos.x		= 0.75f * sin_h * sin_v;
						ptcl.pos.y		= 0.75f * cos_h * sin_v;
						ptcl.pos.z		= 0.75f * cos_v;

						// Speed is only the unit outward direction; its magnitude comes from w0
						// and w1 in Update_ptcls.
						ptcl.speed		= ptcl.pos;
						ptcl.speed.Normalize();

						// One random value for both axes keeps length minus width fixed at 0.25.
						float rnd		= m_rand.GetFloatSymmetry(0.1f);
						ptcl.scale_x	= 0.25f + rnd;
						ptcl.scale_y	= 0.5f + rnd;

						// Bits 16 and 17 of unique choose horizontal and vertical UV mirroring.
						ptcl.unique		= m_rand.GetUIntMax();

						ptcl.w0			= 0.05f + m_rand.GetFloatSymmetry(0.025f);
						ptcl.w1			= 0f;

						// float.MaxValue marks prev_pos and move_dir as unset; the first draw only
						// records prev_pos.
						ptcl.prev_pos.x	= float.MaxValue;
						ptcl.move_dir.x	= float.MaxValue;
					}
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
		// GetTRS supplies the emitter position, scale and rotation matrix; scl is applied to
		// particle positions only when it returns true.
		bool get_trs = this.GetTRS( out init_pos,
									out init_rot,
									out scl,		// ここは true　のときしか使用しない
									out m3,
									out up,
									out dir0,
									out dir1);

		// With zero elapsed frames particles are redrawn at their current age without moving.
		var i_update	= elapsed_frame > 0.0f;

		// uv
		//----------
		var uv00		= new Vector2(0f, 0f);
		var uv11		= new Vector2(1f, 1f);
		var uv0			= new Vector2();
		var uv1			= new Vector2();

		// color
		//-------------------
		var color_org	= m_plug.real_color;
		var color		= new Color(); 
		m_update_color	= true;

		// Red and alpha follow the plug color; green and blue are set per particle.
		color.r			= color_org.r;
		color.a			= color_org.a;

		var scale		= new Vector3(1f, 1f, 1f);

		var a_uv		= m_uvs;
		var a_color		= m_colors;

		foreach (Blocks blocks in m_blocks)
		{
			if (blocks == null) break;
			int n_use	= blocks.use_count;		// ブロックの同時使用数
			if (n_use <= 0) continue;			// ブロック内に使用中のptclが無い時は次のブロックへ

			// n_use stops the loop once every live particle in the block has been handled.
			for (int i = 15; i >= 0; --i)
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

						// A negative frame is a pending late spawn: the first update jumps to its
						// lateness (frame -1.5 becomes 1.5 with diff 1.5) instead of adding
						// elapsed_frame.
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
						if (t_frame > ptcl.life)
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

						t			= t_frame / ptcl.life;

						// position は更新
						// 速度は w0 から w1 へ減速させる
						float rate		= t;
						// rate = 2t − t² eases out; with w1 = 0, power = w0·(1 − rate), so at t =
						// 0.5 rate is 0.75 and the particle moves at a quarter of w0.
						rate			= -rate * (rate - 2f);
						float power		= ptcl.w0 + (ptcl.w1 - ptcl.w0) * rate;
						diff			= power * diff;
						var act_speed	= ptcl.speed * diff;
						ptcl.pos.x += act_speed.x;
						ptcl.pos.y += act_speed.y;
						ptcl.pos.z += act_speed.z;
					}
					else
					{
						t			= ptcl.frame / ptcl.life;
					}

					// ポリゴンの作成
					scale.x				= ptcl.scale_x;
					scale.y				= ptcl.scale_y;

					float scl_g, scl_b;
					float t_col = t;

					// Green and blue factors fall linearly from 0.753425 and 0.127202 at birth to
					// 0 at end of life.
					scl_g = 0.753425f + (0.0f - 0.753425f) * t_col;
					scl_b = 0.127202f + (0.0f - 0.127202f) * t_col;

					color.g = color_org.g * scl_g;
					color.b = color_org.b * scl_b;

					// uv-assign>
					if ((ptcl.unique & (1 << 16)) == 0)
					{
						uv0.x = uv11.x;
						uv1.x = uv00.x;
					}
					else
					{
						uv0.x = uv00.x;
						uv1.x = uv11.x;
					}

					if ((ptcl.unique & (1 << 17)) == 0)
					{
						uv0.y = uv11.y;
						uv1.y = uv00.y;
					}
					else
					{
						uv0.y = uv00.y;
						uv1.y = uv11.y;
					}

					// アニメーション処理
					uint farme = (uint)(15.999f * t);

					// The cell index floor(15.999·t) runs 0 to 15 over the life. In the mirrored
					// branch uv0.x becomes cell.x + 0.25 and uv1.x becomes cell.x, the same cell
					// with swapped ends; e.g. cell.x = 0.5 gives 0.75 and 0.5.
					if ((ptcl.unique & (1 << 16)) == 0)
					{
						uv0.x -= (1 - ms_uvs[farme].x) - 0.25f;
						uv1.x = uv0.x - 0.25f;
					}
					else
					{
						uv0.x += ms_uvs[farme].x;
						uv1.x = uv0.x + 0.25f;
					}

					if ((ptcl.unique & (1 << 17)) == 0)
					{
						uv0.y -= (1 - ms_uvs[farme].y) - 0.25f;
						uv1.y = uv0.y - 0.25f;
					}
					else
					{
						uv0.y += ms_uvs[farme].y;
						uv1.y = uv0.y + 0.25f;
					}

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
					ptcl_pos.x += init_pos.x;
					ptcl_pos.y += init_pos.y;
					ptcl_pos.z += init_pos.z;

					// fall pos-offset
					float ptcl_frame	= ptcl.frame;
					// offset = frame·(frame+1)/2, the sum 1+…+frame, so fv0 acts as a constant
					// per-frame acceleration added after rotation; at frame 4 the offset is
					// 10·fv0.
					float offset		= (ptcl_frame*0.5f)*(ptcl_frame+1f);

					ptcl_pos.x += offset * ptcl.fv0.x;
					ptcl_pos.y += offset * ptcl.fv0.y;
					ptcl_pos.z += offset * ptcl.fv0.z;

					// vertex-set---------->
					// 前回位置がない場合は設定して終わり
					if (ptcl.prev_pos.x == float.MaxValue)
					{
						// 前回位置を作成
						ptcl.prev_pos		= ptcl_pos - init_pos;

						// The first drawn frame only records the position relative to the emitter;
						// no vertices are written because there is no direction yet.
						if (--n_use == 0) break;
						continue;
					}

					// 移動方向の設定
					// 向きを求める
					dir0.x = ptcl_pos.x - init_pos.x - ptcl.prev_pos.x;
					dir0.y = ptcl_pos.y - init_pos.y - ptcl.prev_pos.y;
					dir0.z = ptcl_pos.z - init_pos.z - ptcl.prev_pos.z;

					float len_sq	= (dir0.x * dir0.x +
										dir0.y * dir0.y +
										dir0.z * dir0.z);
					// 十分に動いていない場合は前回のを使用する
					if (len_sq > 0.0001f)
					{
						// Only travel longer than 0.01 (squared 0.0001) refreshes direction and
						// prev_pos; shorter steps keep the last direction and accumulate against
						// the old prev_pos.
						len_sq			= 1f / Mathf.Sqrt(len_sq);
						dir0.x			= dir0.x * len_sq;
						dir0.y			= dir0.y * len_sq;
						dir0.z			= dir0.z * len_sq;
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
						float t_dirx = rymFXObject._cam_pos.x - ptcl_pos.x;
						float t_diry = rymFXObject._cam_pos.y - ptcl_pos.y;
						float t_dirz = rymFXObject._cam_pos.z - ptcl_pos.z;

						// Cross product of travel direction and the vector to the camera, so the
						// quad stretches along travel while its width faces the camera.
						up.x		= dir0.y * t_dirz - t_diry * dir0.z;
						up.y		= dir0.z * t_dirx - t_dirz * dir0.x;
						up.z		= dir0.x * t_diry - t_dirx * dir0.y;

						up.Normalize();
					}

					// Vertices are written relative to init_pos.
					ptcl_pos.x -= init_pos.x;
					ptcl_pos.y -= init_pos.y;
					ptcl_pos.z -= init_pos.z;

					// shape---->
					float ps_x	= scale.x * scl.x;
					float ps_y	= scale.y * scl.y;
					up.x		= up.x * ps_x;
					up.y		= up.y * ps_x;
					up.z		= up.z * ps_x;
					dir0.x		= dir0.x * ps_y;
					dir0.y		= dir0.y * ps_y;
					dir0.z		= dir0.z * ps_y;

					SetVtxPos(v_id, ref ptcl_pos, ref up, ref dir0);

					SetVtxUV(a_uv,
							v_id,
							ref uv0,
							ref uv1);

					SetVtxColor(a_color,
								v_id,
								ref color);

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
		/// float.MaxValue marks a free slot; a negative value marks a pending late spawn.
		/// </summary>
		public float		frame = float.MaxValue;//経過フレーム

		public Vector3		pos;

		public Vector3		init_pos;
		public float		life;//寿命

		public Vector3		speed;

		public float		scale_x;//横方向の拡大
		public float		scale_y;//縦方向の拡大

		public uint			unique;

		public Vector3		prev_pos;//前回の座標
		public Vector3		move_dir;//移動方向

		/// <summary>
		/// Per-frame acceleration of the fall offset, fixed at spawn time.
		/// </summary>
		public Vector3		fv0;

		public float		w0;//速度の開始倍率
		public float		w1;//速度の終了倍率
	}

	//<クラスBlocks>
	private class Blocks
	{
		public int	use_count	= 0;//ブロックの同時使用数

		public int	idx_top		= 0;//先頭の頂点id

        public Ptcl[] ptcls = new Ptcl[16];

		public Blocks(int idx)
		{
			idx_top = idx;
			for(int i = 0; i < 16; ++i){ ptcls[i] = new Ptcl(); }
		}
	}
}
}
