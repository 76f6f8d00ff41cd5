/*
 * Spawns one particle every 4 frames at the parent origin, moves it along a fixed direction and
 * draws it as a quad stretched along its motion and turned toward the camera, stepping through a
 * 4-cell sprite strip. _Update fills free slots and sets each particle's height from the effect's
 * overall progress. _Move ages particles, frees them after 8 frames and takes each quad's long
 * axis from the distance moved since the last recorded position. It then writes vertices, UVs and,
 * when asked, colours. A slot is free while its frame is float.MaxValue, and float.MaxValue in x
 * marks prev_pos and move_dir as not yet recorded.
 */
namespace eel {
using rhyme;
using System;
using UnityEngine;

internal class EeL_btl_range_defup_01p0 : rymFXParticle2Base {
	/// <summary>
	/// One block, giving 16 slots that match the 16 quads from InitMesh.
	/// </summary>
	private Block[] m_blocks = new Block[1];

	public EeL_btl_range_defup_01p0() : base( 0 ) {
	}

	private static Vector2[] ms_uvs = new Vector2[] {
		new Vector2( 0.000f, 0.00f ),
		new Vector2( 0.250f, 0.00f ),
		new Vector2( 0.500f, 0.00f ),
		new Vector2( 0.750f, 0.00f ),
	};

	//----------------------------------------------------------------
	// 初期化
	public override void Init() {
		m_max_ptcl_num = 2;
		Vector2[] uvs = new Vector2[4] { new Vector2(), new Vector2(), new Vector2(), new Vector2(), };
		InitMesh( 16, new Color( 1f, 1f, 1f, 1f ) * m_plug.real_color, uvs );
		for( int blk = 0; blk < 1; blk++ ) {
			m_blocks[blk] = new Block( blk * 64 );
		}
	}

	//----------------------------------------------------------------
	// 更新処理
	public override void Update( Camera camera, float elapsed_frame ) {
		_Update( elapsed_frame, m_fx.GetCurFrame(), true );
		m_mesh.vertices = m_verts;
		m_mesh.uv = m_uvs;
	}

	private void _Update( float elapsed_frame, float cur_frame, bool enable_skip ) {
		float proc_time = cur_frame - m_plug.start;
		bool fx_enable = m_plug.IsEnable( cur_frame );
		// パーティクルの発生
		if( fx_enable && CanEmit() ) {
			// One particle is due every 4 frames; the while loop processes every overdue emission.
			m_emit_frame -= elapsed_frame;
			if( m_emit_frame <= 0f ) {
				Vector3 emit_pos = m_plug.transform.position;
				while( m_emit_frame <= 0f ) {
					float proc_time2 = proc_time;
					// フェードアウト時間
					float life = 8;

					float t = proc_time2 / m_plug.frame_num;

					float ptcl_frame = -m_emit_frame;
					// A particle later than its 8-frame life would already be dead; the schedule
					// still moves on by 4.
					if (ptcl_frame > life) {
						m_emit_frame += 4;
						continue;
					}

					// パーティクルインスタンスの確保はblock上から
					Ptcl ptcl = null;
					int find_x, find_y;
					find_x = m_find_x;
					find_y = m_find_y;
					int find;
					// With one block, find_y always wraps back to 0, and the lines after the inner
					// loop reset find_x, so the stored cursor ends at slot 0.
					for (find = 16; find > 0; --find) {
						Block block = m_blocks[find_y];
						while (find_x < 16) {
							if (block.ptcls[find_x].frame == float.MaxValue) {
								ptcl = block.ptcls[find_x];
								block.use_count++;
								m_active_num++;
								m_find_x = find_x + 1;
								m_find_y = find_y;
								find = 0;
								break;
							}
							find_x++;
							find--;
						}
						find_x = 0;
						find_y++; if (find_y >= 1) find_y = 0;
					}
					// pool終了はしちゃってるので戻しておく
					m_find_x = find_x;
					m_find_y = find_y;
					if (ptcl == null) {
						// No free slot: this emission is dropped, but the schedule still advances.
						m_emit_frame += 4;
						continue;
					}

					ptcl.frame = -ptcl_frame;
					ptcl.init_pos = emit_pos;
					ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0f;
					ptcl.speed.x = 0.0f;
					// A unit vector in the y-z plane, about (0, -0.7071, 0.7071).
					ptcl.speed.y = -0.707106f;
					ptcl.speed.z = 0.707107f;

					float scale_y;
					float param = t;
					// Height follows the effect's progress t, not the particle's age: it grows
					// from 0.5 to 2.5 over the first quarter and then holds; t=0.125 gives param
					// 0.5 and 1.5.
					if (param < 0.25f) {
						param *= 4f;
						scale_y = 0.5f + 2.0f * param;
					} else {
						param = (param - 0.25f) * 1.333333f;
						scale_y = 0.5f + 2.0f;
					}
					ptcl.scale_y = scale_y;
					ptcl.unique = m_rand.GetUIntMax();
					// Flags both as unset, so the first pass through _Move only records a
					// position.
					ptcl.prev_pos.x = float.MaxValue;
					ptcl.move_dir.x = float.MaxValue;
					
					// 再セットして次の発生時間を割り出す
					m_emit_frame += 4; // 発生間隔から求めたフレーム分加算
				}
			}
		}
		
		// パーティクルの処理
		_Move( elapsed_frame );
	}
	
	private void _Move( float elapsed_frame ) {
		// 位置変換を取る
		Vector3 parent_offset, parent_scale, modified_pos, modified_scale, dmy_vec;
		Quaternion dmy_rot;
		rymMatrix3x3 modified_rot;
		bool parent_is_changed = GetTRS( out parent_offset, out dmy_rot, out parent_scale, out modified_rot, out modified_pos, out modified_scale, out dmy_vec );

		bool update_frame = (elapsed_frame > 0);

		Vector2 uv1 = new Vector2(0, 0), uv2 = new Vector2(1, 1);
		Vector2 uv_01, uv_11;
		Color color = m_plug.real_color;
		bool is_update_color = (m_plug.update_color || m_update_color);
		Vector3 scale = new Vector3(1f,1f,1f);
		Vector2[] uvs = m_uvs;
		Color[] colors = m_colors;
		for (int bp = 0; bp < m_blocks.Length; ++bp) {
			Block block = m_blocks[bp];
			if (block == null) { break; }
			if (block.use_count > 0) {
				int find = block.use_count;
				for (int i = 15; i >= 0; i--) {
					Ptcl ptcl = block.ptcls[i];
					if (ptcl.frame == float.MaxValue) {
						continue;
					}

					int sub_vtx = block.idx_top + ( i << 2 );

					// 位置の計算
					float t; float delta_t;
					if( update_frame ) {
						if( ptcl.frame >= 0f ) {
							delta_t = elapsed_frame;
							ptcl.frame += delta_t;
						} else {
							delta_t = -ptcl.frame;
							ptcl.frame = delta_t;
						}
						// Life is a fixed 8 frames here, matching the spawn check.
						if (ptcl.frame > 8) {
							ClearVtx( sub_vtx );
							ptcl.frame = float.MaxValue;
							block.use_count--;
							m_active_num--;
							find--;
							if (find == 0) break;
							continue;
						}
						t = ptcl.frame;
						t = t / 8;
						// The position moves 0.01 units per frame along the unit speed.
						delta_t *= 0.01f;
						ptcl.pos.x += ptcl.speed.x * delta_t;
						ptcl.pos.y += ptcl.speed.y * delta_t;
						ptcl.pos.z += ptcl.speed.z * delta_t;
					} else {
						t = ptcl.frame;
						t = t / 8;
					}
					
					// Width is fixed at 0.5; height comes from scale_y as set at spawn.
					scale.x = 0.5f;
					scale.y = ptcl.scale_y;

					if ((ptcl.unique & 0x00010000) == 0) {
						uv_01.x = uv2.x;
						uv_11.x = uv1.x;
					} else {
						uv_01.x = uv1.x;
						uv_11.x = uv2.x;
					}
					// Vertical UVs are never mirrored; only bit 0x10000 flips horizontally.
					uv_01.y = uv1.y;
					uv_11.y = uv2.y;

					// The 4-cell strip cycles every 8 frames, and 3.999 keeps the index at 3 or
					// below; frame 4 gives progress 0.5, index 1 and cell x 0.25.
					float progress = ptcl.frame * 0.125f;
					if (progress > 1f) {
						progress = progress % 1f;
					}
					uint uv_idx = (uint)(3.999f * progress);
					// 枚数分のuvに応じてオフセットをつける
					if ((ptcl.unique & 0x00010000) == 0) {
						uv_01.x -= (1f - ms_uvs[uv_idx].x) - 0.25f;
						uv_11.x = uv_01.x - 0.25f;
					} else {
						uv_01.x += ms_uvs[uv_idx].x;
						uv_11.x = uv_01.x + 0.25f;
					}
					uv_01.y += ms_uvs[uv_idx].y;
					// Each cell spans the full texture height.
					uv_11.y = uv_01.y + 1f;

					if( parent_is_changed == true ) {
						modified_pos.x = ptcl.pos.x * parent_scale.x;
						modified_pos.y = ptcl.pos.y * parent_scale.y;
						modified_pos.z = ptcl.pos.z * parent_scale.z;
					} else {
						modified_pos = ptcl.pos;
					}
					modified_rot.GetRotate( out modified_pos, ref modified_pos );
					modified_pos.x += parent_offset.x;
					modified_pos.y += parent_offset.y;
					modified_pos.z += parent_offset.z;
					
					Vector3 f,u;

					// The first pass after spawn only stores the parent-relative position, and the
					// quad is not written until a direction exists.
					if (ptcl.prev_pos.x == float.MaxValue) {
						ptcl.prev_pos = modified_pos - parent_offset;
						find--;
						if (find == 0) break;
						continue;
					} else {
						u.x = (modified_pos.x - parent_offset.x) - ptcl.prev_pos.x;
						u.y = (modified_pos.y - parent_offset.y) - ptcl.prev_pos.y;
						u.z = (modified_pos.z - parent_offset.z) - ptcl.prev_pos.z;
						
						float sq_len = u.x * u.x + u.y * u.y + u.z * u.z;
						// Motion counts only once its length exceeds 0.01, and prev_pos moves only
						// then, so small steps add up. With unit parent scale, one 1-frame step is
						// 0.01 long, giving sq_len 0.0001, which fails the strict test.
						if (sq_len > 0.0001f) {
							sq_len = 1f / Mathf.Sqrt(sq_len);
							u.x *= sq_len;
							u.y *= sq_len;
							u.z *= sq_len;
							ptcl.move_dir = u;
							ptcl.prev_pos = modified_pos - parent_offset;
						} else if (ptcl.move_dir.x != float.MaxValue) {
							u = ptcl.move_dir;
						} else {
							find--;
							if (find == 0) break;
							continue;
						}
						if (u.x == 0 && u.y == 0 && u.z == 0) {
							f = _cam_right;
						} else {
							// f is the cross product of the motion direction and the direction to
							// the camera, so the quad lies along its motion while facing the
							// camera.
							float x = _cam_pos.x - modified_pos.x;
							float y = _cam_pos.y - modified_pos.y;
							float z = _cam_pos.z - modified_pos.z;
							f.x = u.y * z - y * u.z;
							f.y = u.z * x - z * u.x;
							f.z = u.x * y - x * u.y;
							f.Normalize();
						}
						
						// ローカル化する
						modified_pos.x -= parent_offset.x;
						modified_pos.y -= parent_offset.y;
						modified_pos.z -= parent_offset.z;
						
						float scale_x = scale.x * parent_scale.x;
						float scale_y = scale.y * parent_scale.y;
						
						float work_y = scale_y;
						// Moves the quad's position forward along the motion direction by its
						// scaled height.
						modified_pos.x += u.x * work_y;
						modified_pos.y += u.y * work_y;
						modified_pos.z += u.z * work_y;
						
						f.x *= scale_x;
						f.y *= scale_x;
						f.z *= scale_x;
						u.x *= scale_y;
						u.y *= scale_y;
						u.z *= scale_y;
						
						SetVtxPos( sub_vtx, ref modified_pos, ref f, ref u );
						SetVtxUV( uvs, sub_vtx, ref uv_01, ref uv_11 );
						if (is_update_color) {
							SetVtxColor( colors, sub_vtx, ref color );
						}
						--find;
						if (find == 0) break;
					}
				}
			}
		}
	}

	//----------------------------------------------------------------
	// Ptcl定義
	private class Ptcl {
		public Vector3 pos;
		public Vector3 init_pos;
		/// <summary>
		/// float.MaxValue marks a free slot, so every new Ptcl starts free.
		/// </summary>
		public float frame = float.MaxValue;
		public Vector3 speed;
		public float scale_y;
		public uint unique;
		public Vector3 prev_pos;
		public Vector3 move_dir;
	}
	// Block定義
	// 16 particlesの定義
	private class Block {
		public int use_count;
		public int idx_top;
		public Ptcl[] ptcls = new Ptcl[16];
		public Block(int idx) {
			idx_top = idx;
			for (int j = 0; j < 16; j++) {
				ptcls[j] = new Ptcl();
			}
		}
	}
}
}
