/*
 * Emits a burst of two particles each frame from the plug's position and draws them as tinted
 * billboard quads that play through a 4x4 sprite sheet. Each particle starts at an offset built
 * from two random angles and moves away from the emitter origin along that offset. Init builds a
 * 32-quad mesh and two 16-slot blocks. Update runs _Update, which first places new particles in
 * free slots and then calls _Move, which ages, moves, sizes and writes vertices for live slots;
 * the mesh vertex and UV arrays are assigned afterwards. A slot is free while its frame is
 * float.MaxValue, and block use_count and m_active_num count live slots.
 */
namespace eel {
using rhyme;
using System;
using UnityEngine;

internal class EeL_btl_range_defdown_01p10 : rymFXParticle2Base {

	/// <summary>
	/// Two blocks of 16 slots give 32 particle slots, matching the 32 quads requested from
	/// InitMesh.
	/// </summary>
	private Block[] m_blocks = new Block[2];

	public EeL_btl_range_defdown_01p10() : base( 10 ) {
	}

	private static Vector2[] ms_uvs = new Vector2[] {
		new Vector2( 0.000f, 0.750f ),
		new Vector2( 0.250f, 0.750f ),
		new Vector2( 0.500f, 0.750f ),
		new Vector2( 0.750f, 0.750f ),
		new Vector2( 0.000f, 0.500f ),
		new Vector2( 0.250f, 0.500f ),
		new Vector2( 0.500f, 0.500f ),
		new Vector2( 0.750f, 0.500f ),
		new Vector2( 0.000f, 0.250f ),
		new Vector2( 0.250f, 0.250f ),
		new Vector2( 0.500f, 0.250f ),
		new Vector2( 0.750f, 0.250f ),
		new Vector2( 0.000f, 0.000f ),
		new Vector2( 0.250f, 0.000f ),
		new Vector2( 0.500f, 0.000f ),
		new Vector2( 0.750f, 0.000f ),
	};

	//----------------------------------------------------------------
	// 初期化
	public override void Init() {
		m_max_ptcl_num = 30;
		Vector2[] uvs = new Vector2[4] { new Vector2(), new Vector2(), new Vector2(), new Vector2(), };
		// The tint multiplies the plug colour per channel; _Move rebuilds the same tint from
		// real_color when colours are rewritten.
		InitMesh( 32, new Color( 1f, 0.502935f, 0.252446f, 1f ) * m_plug.real_color, uvs );
		for( int blk = 0; blk < 2; blk++ ) {
			// Each block owns 16 quads of 4 vertices, so block 1's vertices start at index 64.
			m_blocks[blk] = new Block( blk * 64 );
		}
	}

	//----------------------------------------------------------------
	// 更新処理
	public override void Update( Camera camera, float elapsed_frame ) {
		_Update( elapsed_frame, m_fx.GetCurFrame(), true );
		// Reassigned after _Move has written them, so the mesh shows this frame's quads.
		m_mesh.vertices = m_verts;
		m_mesh.uv = m_uvs;
	}

	private void _Update( float elapsed_frame, float cur_frame, bool enable_skip ) {
		float proc_time = cur_frame - m_plug.start;
		bool fx_enable = m_plug.IsEnable( cur_frame );
		// パーティクルの発生
		if( fx_enable && CanEmit() ) {
			// m_emit_frame counts down to the next burst; one burst is due per frame, and if
			// several frames elapsed the while loop emits every overdue burst.
			m_emit_frame -= elapsed_frame;
			if( m_emit_frame <= 0f ) {
				Vector3 emit_pos = m_plug.transform.position;
				while( m_emit_frame <= 0f ) {
					float proc_time2 = proc_time;

					float t = proc_time2 / m_plug.frame_num;

					int ptcl_num = 2;
					// ptcl_frame is how many frames late this burst is; a particle whose life (30
					// plus GetFloatSymmetry(15)) is shorter than that would already be dead, so it
					// is skipped.
					float ptcl_frame = -m_emit_frame;
					for (; ptcl_num > 0; --ptcl_num) {
						float ptcl_life = 30f + m_rand.GetFloatSymmetry( 15f );
						if (ptcl_frame > ptcl_life) {
							continue;
						}
	
						// パーティクルインスタンスの確保はblock上から
						Ptcl ptcl = null;
						int find_x, find_y;
						find_x = m_find_x;
						find_y = m_find_y;
						int find;
						// Scans from the saved cursor (m_find_x, m_find_y) for a slot whose frame
						// is float.MaxValue, wrapping from block 1 back to block 0; find limits
						// the search and is also decremented for each slot stepped over.
						for (find = 32; find > 0; --find) {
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
							find_y++; if (find_y >= 2) find_y = 0;
						}
						// pool終了はしちゃってるので戻しておく
						m_find_x = find_x;
						m_find_y = find_y;
						if (ptcl == null) {
							continue;
						}
						ptcl.life = ptcl_life;
						// A negative frame marks a spawn that is late by that many frames; _Move
						// turns it into a positive age and moves the particle over that whole span
						// in one step.
						ptcl.frame = -ptcl_frame;
						ptcl.init_pos = emit_pos;
						float angle_xy = m_rand.GetFloat( 3.141592f ) - 1.570796f;
						float speed_xy; float dmy_y3;
						rymSinCos.Get( angle_xy, out speed_xy, out dmy_y3 );
						float val_z = m_rand.GetFloatSymmetry();
						float angle_z;
						// Maps val_z to angle_z in 0..π: 0.25 gives sqrt 0.5 and π/4, -0.25 gives
						// π - π/4 = 3π/4; the square root pushes results toward π/2.
						if (val_z >= 0) {
							angle_z = rymUtil.FastSqrt(val_z) * 1.570796f;
						} else {
							angle_z = 3.141593f - rymUtil.FastSqrt(-val_z) * 1.570796f;
						}
						float dmy_z3; float len_x3;
						rymSinCos.Get( angle_z, out len_x3, out dmy_z3 );

						// Speed is this offset normalized, so each particle travels away from the
						// emitter origin.
						ptcl.pos.x = 2.0f * speed_xy * len_x3;
						ptcl.pos.y = 2.0f * dmy_y3 * len_x3;
						ptcl.pos.z = 2.0f * dmy_z3;
						
						float angle = m_rand.GetFloatSymmetry(6.283185f);
						// Only the first angle is random; Rot2VecBB reads this rotation back in
						// _Move to build the billboard axes.
						rymUtil.QuaternionZXY( out ptcl.rot, angle, 0.0f, 0.0f );
						ptcl.speed = ptcl.pos;
						ptcl.speed.Normalize();
						// Speed magnitude is 0.5 plus GetFloatSymmetry(0.2), applied to the unit
						// direction.
						float v = 0.5f + m_rand.GetFloatSymmetry(0.2f);
						ptcl.speed.x *= v;
						ptcl.speed.y *= v;
						ptcl.speed.z *= v;
						// One random value feeds both axes, so width and height stay equal.
						float val = m_rand.GetFloatSymmetry( 0.25f );
						float scale_x = 0.5f + val;
						float scale_y = 0.5f + val;
						ptcl.scale_x = scale_x;
						ptcl.scale_y = scale_y;
						// Bits 0x10000 and 0x20000 of unique later choose horizontal and vertical
						// UV mirroring.
						ptcl.unique = m_rand.GetUIntMax();
					}
					// 再セットして次の発生時間を割り出す
					m_emit_frame += 1f;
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
		// GetTRS supplies the parent offset, scale and rotation; parent_is_changed decides whether
		// particle positions get the parent scale.
		bool parent_is_changed = GetTRS( out parent_offset, out dmy_rot, out parent_scale, out modified_rot, out modified_pos, out modified_scale, out dmy_vec );

		// A zero or negative elapsed time redraws particles without ageing or moving them.
		bool update_frame = (elapsed_frame > 0);

		Vector2 uv1 = new Vector2(0, 0), uv2 = new Vector2(1, 1);
		Vector2 uv_01, uv_11;
		Color color = new Color( m_plug.real_color.r, m_plug.real_color.g * 0.502935f, m_plug.real_color.b * 0.252446f, m_plug.real_color.a );
		bool is_update_color = (m_plug.update_color || m_update_color);
		Quaternion modified_look;
		Vector3 scale;
		Vector2[] uvs = m_uvs;
		Color[] colors = m_colors;
		for (int bp = 0; bp < m_blocks.Length; ++bp) {
			Block block = m_blocks[bp];
			if (block == null) { break; }
			if (block.use_count > 0) {
				// find counts live slots left in the block, so the reverse scan stops once all
				// have been handled.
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
						// A negative frame is a late spawn: its age becomes that lateness and it
						// moves by that amount at once.
						if( ptcl.frame >= 0f ) {
							delta_t = elapsed_frame;
							ptcl.frame += delta_t;
						} else {
							delta_t = -ptcl.frame;
							ptcl.frame = delta_t;
						}
						// Expired particles clear their quad and give the slot back to the pool.
						if (ptcl.frame > ptcl.life) {
							ClearVtx( sub_vtx );
							ptcl.frame = float.MaxValue;
							block.use_count--;
							m_active_num--;
							find--;
							if (find == 0) break;
							continue;
						}
						t = ptcl.frame;
						t = t / ptcl.life;
						// The speed factor falls from 0.5 at t=0 to 0.1 at t=1; at t=0.5 it is 0.5
						// - 0.4*0.25 = 0.4.
						ptcl.pos.x += ptcl.speed.x * ( (0.5f + -0.4f * (t * t)) *delta_t);
						ptcl.pos.y += ptcl.speed.y * ( (0.5f + -0.4f * (t * t)) *delta_t);
						ptcl.pos.z += ptcl.speed.z * ( (0.5f + -0.4f * (t * t)) *delta_t);
					} else {
						t = ptcl.frame;
						t = t / ptcl.life;
					}
					modified_look = ptcl.rot;

					float scale_x;
					float scale_y;
					
					float param = t;
					// Size drops from 2.5 to 1 over the first tenth of life, then to 0.1 at the
					// end; t=0.55 gives param 0.5 and 1 - 0.45 = 0.55.
					if (param < 0.1f) {
						param *= 10f;
						scale_x = 2.5f + -1.5f * param;
						scale_y = 2.5f + -1.5f * param;
					} else {
						param = (param - 0.1f) * 1.111111f;
						scale_x = 1f + -0.9f * param;
						scale_y = 1f + -0.9f * param;
					}
					scale.x = ptcl.scale_x * scale_x;
					scale.y = ptcl.scale_y * scale_y;

					if ((ptcl.unique & 0x00010000) == 0) {
						uv_01.x = uv2.x;
						uv_11.x = uv1.x;
					} else {
						uv_01.x = uv1.x;
						uv_11.x = uv2.x;
					}
					if ((ptcl.unique & 0x00020000) == 0) {
						uv_01.y = uv2.y;
						uv_11.y = uv1.y;
					} else {
						uv_01.y = uv1.y;
						uv_11.y = uv2.y;
					}

					// The sheet cycles every 16 frames, and 15.999 keeps the index at 15 or below
					// when progress is exactly 1; frame 8 gives progress 0.5, index 7 and cell
					// (0.75, 0.5).
					float progress = ptcl.frame * 0.0625f;
					if (progress > 1f) {
						progress = progress % 1f;
					}
					uint uv_idx = (uint)(15.999f * progress);
					// 枚数分のuvに応じてオフセットをつける
					if ((ptcl.unique & 0x00010000) == 0) {
						// Mirrored case: for cell x 0.5, uv_01.x = 1 - (0.5 - 0.25) = 0.75 and
						// uv_11.x = 0.5, the same cell with its edges swapped.
						uv_01.x -= (1f - ms_uvs[uv_idx].x) - 0.25f;
						uv_11.x = uv_01.x - 0.25f;
					} else {
						uv_01.x += ms_uvs[uv_idx].x;
						uv_11.x = uv_01.x + 0.25f;
					}
					if ((ptcl.unique & 0x00020000) == 0) {
						uv_01.y -= (1f - ms_uvs[uv_idx].y) - 0.25f;
						uv_11.y = uv_01.y - 0.25f;
					} else {
						uv_01.y += ms_uvs[uv_idx].y;
						uv_11.y = uv_01.y + 0.25f;
					}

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
					float		n	= ptcl.frame;
					// sum is the triangular number of the age, giving an accelerating drop: at
					// frame 10, 55 * 0.005 = 0.275 units down.
					float		sum	= n * 0.5f * (n + 1.0f);
					modified_pos.y	+= sum * -0.005f;
	
					Vector3 f,u;
					Rot2VecBB( out f, out u, ref modified_look );
					
					// ローカル化する
					modified_pos.x -= parent_offset.x;
					modified_pos.y -= parent_offset.y;
					modified_pos.z -= parent_offset.z;
					// The billboard axes carry the quad size: f gets width times parent x scale, u
					// gets height times parent y scale.
					f.x *= (scale.x * parent_scale.x);
					f.y *= (scale.x * parent_scale.x);
					f.z *= (scale.x * parent_scale.x);
					u.x *= (scale.y * parent_scale.y);
					u.y *= (scale.y * parent_scale.y);
					u.z *= (scale.y * parent_scale.y);
					SetVtxPos( sub_vtx, ref modified_pos, ref f, ref u );
					SetVtxUV( uvs, sub_vtx, ref uv_01, ref uv_11 );
					// Colours are written only when the plug or this part asks for colour updates.
					if (is_update_color) {
						SetVtxColor( colors, sub_vtx, ref color );
					}
					--find;
					if (find == 0) break;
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
		/// Every new Ptcl starts free, because float.MaxValue marks an unused slot.
		/// </summary>
		public float frame = float.MaxValue;
		public float life;
		public Vector3 speed;
		public Quaternion rot;
		public float scale_x;
		public float scale_y;
		public uint unique;
	}
	// Block定義
	// 16 particlesの定義
	private class Block {
		public int use_count;
		/// <summary>
		/// First vertex index of this block's quads.
		/// </summary>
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
