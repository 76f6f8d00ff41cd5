/*
 * Drives a pooled billboard particle effect. Update calls Emit. While m_plug is enabled and
 * CanEmit allows, Emit counts m_emit_frame down by the elapsed frames and, for every 2 frames
 * owed, releases a batch of up to two particles into free slots of two 16-slot blocks. Emit then
 * always calls Process, which ages every live particle, frees those past their life, and writes
 * each one's quad position, sprite-sheet UVs and, on request, color into the inherited buffers
 * that Update hands to the mesh. A slot is free exactly when its frame equals float.MaxValue, and
 * Block.use_count and m_active_num are kept in step with that marker.
 */
using System;
using System.Security.Cryptography;
using UnityEngine;
using rhyme;
using UI = UnityEngine;
using Rijndael = System.Security.Cryptography.RijndaelManaged;
using S = System.String;
using Int = System.Int32;
using Byte = System.Byte;
using B = System.Boolean;
using F = System.Single;
using Obj = System.Object;
using ArySeg = System.ArraySegment<byte>;
using rymSV = rhyme.rymStringValue;

namespace eel {
	/// <summary>
	/// リアル用
	/// </summary>
	internal class EeL_btl_crumble01_km03_a03p1 : rhyme.rymFXParticle2Base {
		/// <summary>
		/// Two blocks of 16 slots give 32 particles; Init fills both, and Process stops at the
		/// first null entry.
		/// </summary>
		Block[] m_blocks = new Block[2];

		public EeL_btl_crumble01_km03_a03p1() : base( 1 ) {
		}

		/// <summary>
		/// Per-particle state. frame is set at or below zero at spawn and is flipped to its
		/// magnitude on the first advancing Process pass, so a particle released partway through a
		/// long step starts already aged by that lag.
		/// </summary>
		class Ptcl {
		/// <summary>
		/// 座標
		/// </summary>
		public Vector3 pos;

		/// <summary>
		/// 初期位置
		/// </summary>
		public Vector3 init_pos;

		/// <summary>
		/// 寿命
		/// </summary>
		public F life;

		/// <summary>
		/// 速度
		/// </summary>
		public Vector3 speed;

		/// <summary>
		/// 回転
		/// </summary>
		public Quaternion rot;

		/// <summary>
		/// スケールＸ
		/// </summary>
		public F scale_x;

		/// <summary>
		/// スケールＹ
		/// </summary>
		public F scale_y;

		/// <summary>
		/// 固有値
		/// </summary>
		public uint unique;

		/// <summary>
		/// 経過フレーム
		/// float.MaxValueのときは非アクティブ
		/// </summary>
		public F frame = float.MaxValue;

		/// <summary>
		/// Process adds fv0 once per elapsed frame and fv1 once per frame*(frame+1)/2, giving a
		/// straight push plus an accumulating pull, both in the emitter's rotated frame.
		/// </summary>
		public Vector3 fv0;
		public Vector3 fv1;

		} // end of class Ptcl

		/// <summary>
		/// use_count lets Process skip empty blocks and stop scanning a block once all of its live
		/// particles are visited.
		/// </summary>
		class Block {
		/// <summary>
		/// 使用カウント
		/// </summary>
		public Int use_count = 0;

		/// <summary>
		/// 頂点配列
		/// </summary>
		public Ptcl[] ptcls = new Ptcl[16];

		/// <summary>
		/// 開始位置
		/// </summary>
		public Int idx_top;

		public Block( Int idx ) {
			// idx_top is the first vertex of this block; slot i uses the four vertices starting at
			// idx_top + 4*i.
			idx_top = idx;
			for ( Int i = 0; i < 16; i++ ) {
				ptcls[i] = new Ptcl();
			}
		} // end of method Block
		} // end of class Block

		/// <summary>
		/// Bottom-left corner of each 0.25-wide cell of a 4x4 sprite sheet, from the top row (v
		/// 0.75) down to the bottom row (v 0); Process indexes it with an animation number 0 to 15.
		/// </summary>
		static Vector2[] ms_uvs = {
		new Vector2( 0.00f, 0.75f ), new Vector2( 0.25f, 0.75f ), new Vector2( 0.50f, 0.75f ), new Vector2( 0.75f, 0.75f ),
		new Vector2( 0.00f, 0.50f ), new Vector2( 0.25f, 0.50f ), new Vector2( 0.50f, 0.50f ), new Vector2( 0.75f, 0.50f ),
		new Vector2( 0.00f, 0.25f ), new Vector2( 0.25f, 0.25f ), new Vector2( 0.50f, 0.25f ), new Vector2( 0.75f, 0.25f ),
		new Vector2( 0.00f, 0.00f ), new Vector2( 0.25f, 0.00f ), new Vector2( 0.50f, 0.00f ), new Vector2( 0.75f, 0.00f ),
		};

		/// <summary>
		/// 初期化処理
		/// </summary>
		public override void Init() {
			// エフェクトの性能設定
			m_max_ptcl_num = 30;

			// Meshの初期化
			var uv = new Vector2 [4];
			// One quad per slot, 2*16 = 32 quads.
			base.InitMesh( 2 * 16, m_plug.real_color * 1f, uv );

			// パーティクルを個別に初期化する
			for ( Int i = 0; i < 2; i++ ) {
				// Each block covers 16 quads of 4 vertices, so block i starts at vertex i*64: 0
				// and 64.
				m_blocks[i] = new Block( i * 64 );
			}
		} // end of method Init

		/// <summary>
		/// 更新処理
		/// </summary>
		public override void Update( Camera camera, F elapsed_frame ) {
			// データの更新
			Emit( elapsed_frame, m_fx.GetCurFrame(), true );
			// MeshにVertexデータを渡す
			m_mesh.vertices = m_verts;
			// Emit has already run Process, so m_verts and m_uvs hold this frame's quads before
			// they are assigned.
			m_mesh.uv = m_uvs;
		} // end of method Update

		void Emit( F elapsed_frame, F cur_frame, bool enable_skip ) {
			var time = cur_frame - m_plug.start;
			bool hit = m_plug.IsEnable( cur_frame );
			if ( hit && CanEmit() ) {
				// 前回の放出からの秒数を加算
				m_emit_frame -= elapsed_frame;
				// m_emit_frame holds the frames still to wait before the next batch; at or below
				// zero means at least one batch is owed.
				if ( m_emit_frame <= 0.0f ) {
					var euler = m_plug.transform.position;
					var rot = m_plug.transform.rotation;
					rymMatrix3x3 rmat = new rymMatrix3x3();
					rmat.FromQuaternion( ref rot );
					var scale = m_plug.transform.lossyScale;
					// A lossy scale within 0.000001 of 1 on every axis is marked by setting
					// scale.x to float.MaxValue, and the checks below then skip multiplying fv0
					// and fv1 by it.
					if ( Mathf.Abs( 1.0f - scale.x ) < 0.000001f &&
					     Mathf.Abs( 1.0f - scale.y ) < 0.000001f &&
					     Mathf.Abs( 1.0f - scale.z ) < 0.000001f ) {
						scale.x = float.MaxValue;
					}

					Int ptn;
					// Each pass releases one batch and adds 2 to m_emit_frame, so a long step owes
					// several. Example: m_emit_frame 1 and elapsed_frame 5 give -4; passes run
					// with p = 4, 2 and 0, and the loop ends at 2.
					while ( m_emit_frame <= 0.0f ) {
						// 放出開始してからの経過秒数
						var life = time;
						// 残り
						var rest = ( ( F )life / m_plug.frame_num );

						{
							ptn = 2;

							// 放出タイミング
							F p = -m_emit_frame;

							for ( ; ptn > 0; ptn-- ) {
								// 放出
								var pt = 45.0f + m_rand.GetFloatSymmetry( 15.0f );
								// p is how many frames ago this batch was due; a particle whose
								// drawn life pt is already shorter than that would be dead on
								// arrival, so it is not created.
								if ( p > pt ) {
									// 放出していませんでした
									continue;
								}

								// 未使用の空きを探す
								Ptcl ptcl = null;
								Int found_x = m_find_x;
								Int found_y = m_find_y;
								// Scans at most all 32 slots starting from the m_find_x/m_find_y
								// cursor, moving to the next block and wrapping from block 1 to
								// block 0 after slot 15.
								for ( Int k = 2 * 16; k > 0; ) {
									Block bl = m_blocks[found_y];
									for ( ; found_x < 16; found_x++, k-- ) {
										// 使用されていない頂点を足す
										if ( bl.ptcls[found_x].frame == float.MaxValue ) {
											ptcl = bl.ptcls[found_x];
											bl.use_count++;
											m_active_num++;
											// 次に使うことが多いと思われる要素
											m_find_x = found_x + 1;
											m_find_y = found_y;
											k = 0;
											break;
										}
									}
									found_x = 0;
									if ( ++found_y >= 2 ) {
										found_y = 0;
									}
								}
								// すべて使用中の場合は追加しない
								m_find_x = found_x;
								m_find_y = found_y;
								// Every slot was busy, so this particle is dropped while the rest
								// of the batch is still tried.
								if ( ptcl == null ) {
									continue;
								}

								{
									// 寿命
									ptcl.life = pt;
									// 放出開始してからの経過フレーム数
									ptcl.frame = -p;
									// 初期位置
									ptcl.init_pos = euler;

									// 押し出し用のＦｖｅｃｔｏｒ
									rmat.GetRotate( out ptcl.fv0,
									                0f, 0.04f, -0.04f );

									if ( scale.x != float.MaxValue ) {
										ptcl.fv0.x *= scale.x;
										ptcl.fv0.y *= scale.y;
										ptcl.fv0.z *= scale.z;
									}

									// 重力用のＦｖｅｃｔｏｒ
									rmat.GetRotate( out ptcl.fv1,
									                0f, -0.002f, 0f );

									if ( scale.x != float.MaxValue ) {
										ptcl.fv1.x *= scale.x;
										ptcl.fv1.y *= scale.y;
										ptcl.fv1.z *= scale.z;
									}

									// 初期位置
									ptcl.pos.x = m_rand.GetFloatSymmetry( 0.25f );
									// The start offset lies in the XY plane of the particle's
									// local frame, with z fixed at 0.
									ptcl.pos.y = m_rand.GetFloatSymmetry( 0.25f );
									ptcl.pos.z = 0f;

									// ランダムに回転
									var rnd = m_rand.GetFloatSymmetry( Mathf.PI * 2 );
									rymUtil.QuaternionZXY( out ptcl.rot,
									                       rnd, 0f, 0f );

									// 速度
									ptcl.speed = ptcl.pos;
									ptcl.speed.Normalize();
									rymUtil.RotateZXY( ref ptcl.speed,
									                   m_rand.GetFloatSymmetry( Mathf.PI / 6.0f ),
									                   m_rand.GetFloatSymmetry( Mathf.PI / 6.0f ),
									                   m_rand.GetFloatSymmetry( Mathf.PI / 6.0f ) );

									// スケールＸＹ
									var scl_x = 0.125f + m_rand.GetFloatSymmetry( 0.1f );
									var scl_y = 0.125f + m_rand.GetFloatSymmetry( 0.1f );
									ptcl.scale_x = scl_x;
									ptcl.scale_y = scl_y;

									// Process tests bits 0x00010000 and 0x00020000 of this value
									// to mirror the sprite in U and V.
									ptcl.unique = m_rand.GetUIntMax();
								}
							}
						}

						// 放出間隔
						m_emit_frame += 2f;
					}
				}
			}

			// エフェクトの計算を更新
			Process( elapsed_frame );

		} // end of method Emit

		/// <summary>
		/// GetTRS supplies the emitter's offset, rotation matrix and scale, and its return value
		/// decides whether local positions are multiplied by base_scl.
		/// </summary>
		void Process( float elapsed_frame ) {
			Vector3 base_mvoffset;
			Vector3 base_scl;
			Vector3 pos;
			Vector3 vec_right;
			Vector3 vec_up;
			Quaternion base_rot;
			rymMatrix3x3 mat;
			Boolean get = GetTRS(
			              out base_mvoffset,
			              out base_rot,
			              out base_scl,
			              out mat,
			              out pos,
			              out vec_right,
			              out vec_up
			);

			// With zero or negative elapsed_frame, particles are neither aged, moved nor freed;
			// their quads are only rebuilt.
			bool adv_frame = elapsed_frame > 0;

			Vector2 uv_top_left = new Vector2( 0f, 0f );
			Vector2 uv_bottom_right = new Vector2( 1f, 1f );
			Vector2 uv_lt;
			Vector2 uv_rb;

			Color color = m_plug.real_color;
			bool reflect_color = m_plug.update_color || m_update_color;

			Quaternion rot;
			Vector3 scl = new Vector3( 1f, 1f, 1f );

			var vbuf = m_uvs;
			var cbuf = m_colors;
			foreach ( var block in m_blocks ) {
				if ( block == null ) {
					break;
				}

				if ( block.use_count > 0 ) {
					Int remain_num = block.use_count;
					// Walks slots from 15 down; remain_num starts at use_count, and the loop ends
					// as soon as every live particle of the block has been handled.
					for ( Int i = 15; i >= 0; i-- ) {
						Ptcl ptcl = block.ptcls[i];

						if ( ptcl.frame != float.MaxValue ) {
							// Example: slot 3 of block 1 writes vertices 64 + 12 = 76 to 79.
							Int vidx = block.idx_top + ( i << 2 );
							F add_time;

							// 推移
							F n;
							if ( adv_frame ) {
								// A negative frame is the spawn lag; it becomes both the age and
								// this pass's movement time, so the particle has moved as if
								// released on time.
								if ( ptcl.frame >= 0.0f ) {
									add_time = elapsed_frame;
									ptcl.frame += add_time;
								} else {
									add_time = -ptcl.frame;
									ptcl.frame = add_time;
								}

								// 寿命を過ぎたものは削除する
								if ( ptcl.frame > ptcl.life ) {
									// パーティクルを削除
									ClearVtx( vidx );
									// 使用カウント
									ptcl.frame = float.MaxValue;
									block.use_count--;
									m_active_num--;
									if ( --remain_num == 0 ) {
										break;
									}
									continue;
								}

								// 正規化
								var value = ptcl.frame;
								n = value / ptcl.life;

								// 座標
								add_time = 0.04f * add_time;
								ptcl.pos.x += ptcl.speed.x * add_time;
								ptcl.pos.y += ptcl.speed.y * add_time;
								ptcl.pos.z += ptcl.speed.z * add_time;
							} else {
								// 正規化
								var value = ptcl.frame;
								n = value / ptcl.life;
							}

							// 回転
							rot = ptcl.rot;

							// 経過によってスケールを変える
							F nx, ny;
							F n_ = n;
							// Squaring the life ratio shrinks the quad slowly at first: at n = 0.5
							// the factor is 1 - 0.8*0.25 = 0.8, and at n = 1 it reaches 0.2.
							n_ *= n_;
							nx = 1.0f + ( -0.8f ) * n_;
							ny = 1.0f + ( -0.8f ) * n_;
							scl.x = ptcl.scale_x * nx;
							scl.y = ptcl.scale_y * ny;

							// Ｕ反転
							if ( ( ptcl.unique & 0x00010000 ) == 0 ) {
								// With the flip bit clear the U range starts reversed (left 1,
								// right 0); the cell offset added below builds on this.
								uv_lt.x = uv_bottom_right.x;
								uv_rb.x = uv_top_left.x;
							} else {
								uv_lt.x = uv_top_left.x;
								uv_rb.x = uv_bottom_right.x;
							}
							// Ｖ反転
							if ( ( ptcl.unique & 0x00020000 ) == 0 ) {
								uv_lt.y = uv_bottom_right.y;
								uv_rb.y = uv_top_left.y;
							} else {
								uv_lt.y = uv_top_left.y;
								uv_rb.y = uv_bottom_right.y;
							}

							// ４ｘ４のアニメ
							F frm = ptcl.frame * 1.0f / 16.0f;
							if ( frm > 1.0f ) {
								frm = frm % 1.0f;
							}

							var anim_no = ( UInt32 )( ( 16 - 0.001f ) * frm );
							// アニメテーブルを参照

							// Ｕ反転
							if ( ( ptcl.unique & 0x00010000 ) == 0 ) {
								// Mirrored case: 1 - (1 - x) + 0.25 puts the left edge at x + 0.25
								// and the right edge at x, so the cell at x = 0.5 spans 0.75 to
								// 0.5; otherwise it spans x to x + 0.25.
								uv_lt.x += -( 1.0f - ms_uvs[anim_no].x ) + 0.25f;
								uv_rb.x = uv_lt.x - 0.25f;
							} else {
								uv_lt.x += ms_uvs[anim_no].x;
								uv_rb.x = uv_lt.x + 0.25f;
							}
							// Ｖ反転
							if ( ( ptcl.unique & 0x00020000 ) == 0 ) {
								uv_lt.y += -( 1.0f - ms_uvs[anim_no].y ) + 0.25f;
								uv_rb.y = uv_lt.y - 0.25f;
							} else {
								uv_lt.y += ms_uvs[anim_no].y;
								uv_rb.y = uv_lt.y + 0.25f;
							}

							// matrixで回転
							if ( get ) {
								pos.x = ptcl.pos.x * base_scl.x;
								pos.y = ptcl.pos.y * base_scl.y;
								pos.z = ptcl.pos.z * base_scl.z;
							} else {
								pos = ptcl.pos;
							}
							// Rotates the scaled local position by the emitter matrix from GetTRS.
							mat.GetRotate( out pos, ref pos );

							pos.x += base_mvoffset.x;
							pos.y += base_mvoffset.y;
							pos.z += base_mvoffset.z;

							F time = ptcl.frame;
							pos.x += time * ptcl.fv0.x;
							pos.y += time * ptcl.fv0.y;
							pos.z += time * ptcl.fv0.z;

							// time becomes frame*(frame+1)/2, the sum 1 + 2 + ... + frame, so fv1
							// adds up like a per-frame acceleration. Example: frame 4 adds 4*fv0
							// and 10*fv1.
							time *= 0.5f * ( ptcl.frame + 1 );
							pos.x += time * ptcl.fv1.x;
							pos.y += time * ptcl.fv1.y;
							pos.z += time * ptcl.fv1.z;


							Rot2VecBB( out vec_right, out vec_up, ref rot );
							pos.x -= base_mvoffset.x;
							pos.y -= base_mvoffset.y;
							pos.z -= base_mvoffset.z;
							// Billboard axes from the particle's spin are stretched by its eased
							// scale times the emitter scale.
							float bb_scl_x = scl.x * base_scl.x;
							float bb_scl_y = scl.y * base_scl.y;
							vec_right.x *= bb_scl_x;
							vec_right.y *= bb_scl_x;
							vec_right.z *= bb_scl_x;
							vec_up.x *= bb_scl_y;
							vec_up.y *= bb_scl_y;
							vec_up.z *= bb_scl_y;

							SetVtxPos( vidx, ref pos, ref vec_right, ref vec_up );
							SetVtxUV( vbuf, vidx, ref uv_lt, ref uv_rb );
							// Colors are rewritten only when the plug or this object requests
							// color updates.
							if ( reflect_color ) {
								SetVtxColor( cbuf, vidx, ref color );
							}
							if ( --remain_num == 0 ) {
								break;
							}
						}
					}
				}
			}
		} // end of method Process
	} // end of class EeL_btl_crumble01_km03_a03p1






} // end of namespace eel
