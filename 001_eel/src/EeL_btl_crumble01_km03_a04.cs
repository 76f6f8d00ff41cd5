/*
 * Registers an effect script and defines its first particle part. EeL_btl_crumble01_km03_a04
 * passes its data string B to _init and, through O, builds a part object for index 0, 1 or 2.
 * EeL_btl_crumble01_km03_a04p0 uses a pooled scheme: Emit spends m_emit_frame in steps of 2
 * frames, releasing up to four particles per step into four 16-slot blocks, and then Process ages
 * them and writes billboard quads. Its particles start in a flattened ellipsoid, slow down as they
 * age, dip and recover in size, and fade in and then out. They are tinted by a fixed color times
 * the plug's color.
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
	/// Makes the script addable from the Unity component menu under this path.
	/// </summary>
	[AddComponentMenu( "EeL/EeL_btl_crumble01_km03_a04" )]
	public class EeL_btl_crumble01_km03_a04 : rhyme.rymFXScript {
		/// <summary>
		/// Inside this class the field B hides the alias B = System.Boolean, so _init(B) receives
		/// this string.
		/// </summary>
		static S B =
		"AwMxAAMAAwACMQACMQACMQAHZWZfc21va2VfYQAHZWZfcGllY2VfYQAHZWZfcGllY2Vhbm1fYgAeAAAAHgAAAB4AAAACAAAAAACA" +
		"QAAAgD/NzCxAAAAAQA4AAAD/////AAAAAAAAAQAQJwIAAAAAAAAAgD8AAAAAAAAAAPgqAgBcKwAAAAAAvwAAIEAAAEBBZisAA" +
		"AAAAAAAAAAAAAAAABAnAgAAAAAAAACAPwAAAAAAAAAAECcAAAAAAAAAAAA/AAAAAAAAAAD4KgEAZisAAAAAAADbD8k/AAAAAOAu" +
		"AQCoLwAAAAAAABZOAAAQJwAAAAAAAAAAAD8AAAAAAAAAAOAuAQCoLwEAAAAAABZOAAAWTgAAECcBAAAAAAAAAIA/AAAAAAAAAAD" +
		"4KgEAXCsAAAAAAAAAAGBAAAAAABAnAAAAAAAAAACAPwAAAAAAAAAA4C4BAKgvAgAAAAAAFk4AABZOAAAWTgAAsE8AADB1AAA=";
		protected override void IS() {
			_init( B );
		} // end of method IS

		/// <summary>
		/// Maps a part index to a new part object; any index other than 0, 1 or 2 gets null.
		/// </summary>
		protected override rhyme.rymFXObject O( int i, object[] o ) {
			switch ( i ) {
			case 0:
				return new EeL_btl_crumble01_km03_a04p0();
			case 1:
				return new EeL_btl_crumble01_km03_a04p1();
			case 2:
				return new EeL_btl_crumble01_km03_a04p2();
			}
			return null;
		} // end of method O

		/// <summary>
		/// エンジンが保持しているプレビュー用
		/// </summary>
		public override uint GetStamp() {
			return 2014071712;
		} // end of method GetStamp

		/// <summary>
		/// Returns the same name used in the component menu path.
		/// </summary>
		public override string GetName() {
			return "EeL_btl_crumble01_km03_a04";
		} // end of method GetName
	} // end of class EeL_btl_crumble01_km03_a04




	/// <summary>
	/// リアル用
	/// </summary>
	internal class EeL_btl_crumble01_km03_a04p0 : rhyme.rymFXParticle2Base {
		/// <summary>
		/// Four blocks of 16 slots give 64 particles, matching the 2*2*16 quads set up in Init.
		/// </summary>
		Block[] m_blocks = new Block[4];

		public EeL_btl_crumble01_km03_a04p0() : base( 0 ) {
		}

		/// <summary>
		/// Has no push or gravity vectors; Process moves particles only through pos and speed.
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
		} // end of class Ptcl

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
			// idx_top is the first vertex of the block; slot i uses four vertices starting at
			// idx_top + 4*i.
			idx_top = idx;
			for ( Int i = 0; i < 16; i++ ) {
				ptcls[i] = new Ptcl();
			}
		} // end of method Block
		} // end of class Block

		/// <summary>
		/// 初期化処理
		/// </summary>
		public override void Init() {
			// エフェクトの性能設定
			m_max_ptcl_num = 30 * 2;

			// Meshの初期化
			var uv = new Vector2 [4];
			// 64 quads, one per slot; the tint is the same one Process applies to dest_color each
			// pass.
			base.InitMesh( 2 * 2 * 16, new Color( 0.502935f, 0.502935f, 0.491194f, 1 ) * m_plug.real_color, uv );

			// パーティクルを個別に初期化する
			for ( Int i = 0; i < 4; i++ ) {
				// Block i starts at vertex i*64: 0, 64, 128 and 192.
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
			m_mesh.uv = m_uvs;
		} // end of method Update

		void Emit( F elapsed_frame, F cur_frame, bool enable_skip ) {
			var time = cur_frame - m_plug.start;
			bool hit = m_plug.IsEnable( cur_frame );
			if ( hit && CanEmit() ) {
				// 前回の放出からの秒数を加算
				m_emit_frame -= elapsed_frame;
				// Only the emitter position is read here; the rotation matrix and scale are
				// applied later from GetTRS in Process.
				if ( m_emit_frame <= 0.0f ) {
					var euler = m_plug.transform.position;

					Int ptn;
					// Each pass releases one batch of 4 and adds 2 to m_emit_frame, so the loop
					// runs once per 2 frames owed.
					while ( m_emit_frame <= 0.0f ) {
						// 放出開始してからの経過秒数
						var life = time;
						// 残り
						var rest = ( ( F )life / m_plug.frame_num );

						if ( true ) {
							ptn = 4;

							// 放出タイミング
							F p = -m_emit_frame;

							for ( ; ptn > 0; ptn-- ) {
								// 放出
								var pt = 45.0f + m_rand.GetFloatSymmetry( 15.0f );
								// Skips a particle whose random life is already shorter than the
								// batch's lag p.
								if ( p > pt ) {
									// 放出していませんでした
									continue;
								}

								// 未使用の空きを探す
								Ptcl ptcl = null;
								Int found_x = m_find_x;
								Int found_y = m_find_y;
								// Scans at most all 64 slots from the m_find_x/m_find_y cursor,
								// wrapping from block 3 to block 0.
								for ( Int k = 4 * 16; k > 0; ) {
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
									if ( ++found_y >= 4 ) {
										found_y = 0;
									}
								}
								// すべて使用中の場合は追加しない
								m_find_x = found_x;
								m_find_y = found_y;
								// No free slot anywhere, so this particle is dropped while the
								// rest of the batch is still tried.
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

									// 球の中心から一定距離離す
									F te, st, ct;
									// Places the start at angle te and radius cr, the square root
									// of a random value, with x squeezed to 0.1 of the y extent,
									// so starts form a thin vertical ellipse.
									te = m_rand.GetFloat( Mathf.PI );
									rhyme.rymSinCos.Get( te, out st, out ct );

									F cr = rhyme.rymUtil.FastSqrt( m_rand.GetFloat() );
									ptcl.pos.x = 0.1f * cr * st;
									ptcl.pos.y = 1.0f * cr * ct;

									// For depth, the radius is turned into the angle cr*π/2, whose
									// cosine is 1 at the center and 0 at the edge. A symmetric
									// random s gives a signed 1 - s², and z = 4 * that *
									// sqrt(cos). Example: radius 0.5 gives cos(π/4) ≈ 0.707 and a
									// root of about 0.841; with s = 0.5, z ≈ 4*0.75*0.841 ≈ 2.52.
									cr = cr * Mathf.PI / 2f;

									F cr_x, cr_y;
									rhyme.rymSinCos.Get( cr, out cr_x, out cr_y );

									cr = m_rand.GetFloatSymmetry();
									if ( cr >= 0 ) {
										cr = 1.0f - ( cr * cr );
									} else {
										cr = -1.0f + ( cr * cr );
									}

									ptcl.pos.z = 4.0f * cr * rhyme.rymUtil.FastSqrt( cr_y );

									// ランダムに回転
									var rnd = Mathf.PI / 2f + m_rand.GetFloatSymmetry( Mathf.PI * 3f / 2f );
									// The spin angle is centered on π/2.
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
									F scl_xy = m_rand.GetFloatSymmetry( 0.5f );
									// One random value feeds both axes, so each quad keeps equal X
									// and Y scale around 2.
									F scl_x = 2.0f + scl_xy;
									F scl_y = 2.0f + scl_xy;

									ptcl.scale_x = scl_x;
									ptcl.scale_y = scl_y;

									// Bits 0x00010000 and 0x00020000 later pick U and V mirroring.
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

			// Zero elapsed time leaves particles unaged and in place; their quads are only
			// redrawn.
			bool adv_frame = elapsed_frame > 0;

			Vector2 uv_top_left = new Vector2( 0f, 0f );
			Vector2 uv_bottom_right = new Vector2( 1f, 1f );
			Vector2 uv_lt;
			Vector2 uv_rb;

			Color color = m_plug.real_color;
			Color dest_color;
			dest_color = new Color();
			{
				m_update_color = true;
				// Applies the same tint as Init to the plug's current color each pass; alpha is
				// set per particle below.
				dest_color.r = color.r * 0.502935f;
				dest_color.g = color.g * 0.502935f;
				dest_color.b = color.b * 0.491194f;
			}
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
					for ( Int i = 15; i >= 0; i-- ) {
						Ptcl ptcl = block.ptcls[i];

						if ( ptcl.frame != float.MaxValue ) {
							Int vidx = block.idx_top + ( i << 2 );
							F add_time;

							// 推移
							F n;
							if ( adv_frame ) {
								// A negative frame is spawn lag; it becomes both the age and this
								// pass's movement time.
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
								F n_speed;
								F n_;

								n_ = n;
								// n*(2 - n) eases out, so the drift 0.04*(1 - n_) per frame falls
								// from 0.04 to 0 at end of life. Example: n = 0.5 gives n_ = 0.75
								// and 0.01 units per frame.
								n_ = -n_ * ( n_ - 2.0f );
								n_speed = 0.04f + ( -0.04f ) * n_;
								n_speed *= add_time;
								ptcl.pos.x += ptcl.speed.x * n_speed;
								ptcl.pos.y += ptcl.speed.y * n_speed;
								ptcl.pos.z += ptcl.speed.z * n_speed;
							} else {
								// 正規化
								var value = ptcl.frame;
								n = value / ptcl.life;
							}

							// 回転
							rot = ptcl.rot;

							// 経過によってスケールを変える
							F nx, ny;
							{
								F n_;
								n_ = n;
								// Size falls from 1 to 0.5 over the first 10% of life, then grows
								// back linearly to 1. Example: n = 0.55 maps to 0.5, giving a
								// factor of 0.75.
								if ( n_ < 0.1f ) {
									n_ *= 10.0f;
									nx = 1.0f + ( -0.5f ) * n_;
									ny = 1.0f + ( -0.5f ) * n_;

								} else {
									n_ = ( n_ - 0.1f ) * ( 1.0f / ( 1.0f - 0.1f ) );
									nx = 0.5f + ( 0.5f ) * n_;
									ny = 0.5f + ( 0.5f ) * n_;
								}
							}
							scl.x = ptcl.scale_x * nx;
							scl.y = ptcl.scale_y * ny;

							F alpha;
							// 最初の２０％かけてフェードイン
							{
								F n_alpha = n;
								// Alpha rises from 0 to 1 over the first 20% of life, then falls
								// linearly to 0 at the end. Example: n = 0.6 maps to 0.5, giving
								// alpha 0.5.
								if ( n_alpha < 0.20f ) {
									n_alpha *= 5.0f;
									alpha = n_alpha;
								} else {
									n_alpha = ( n_alpha - 0.20f ) * ( 1.0f / ( 1.0f - 0.20f ) );
									alpha = 1.0f - n_alpha;
								}
							}
							dest_color.a = color.a * alpha;

							// Ｕ反転
							if ( ( ptcl.unique & 0x00010000 ) == 0 ) {
								// No sprite animation here: each quad shows the whole 0..1
								// texture, mirrored on an axis when the matching bit of unique is
								// clear.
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


							Rot2VecBB( out vec_right, out vec_up, ref rot );
							pos.x -= base_mvoffset.x;
							pos.y -= base_mvoffset.y;
							pos.z -= base_mvoffset.z;
							// Billboard axes from the spin are stretched by the eased particle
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
							// Writes the full tinted color when color updates are on, and
							// otherwise calls SetVtxAlpha with the same color.
							if ( reflect_color ) {
								SetVtxColor( cbuf, vidx, ref dest_color );
							} else {
								SetVtxAlpha( cbuf, vidx, ref dest_color );
							}
							// remain_num ends the block scan once all of its live particles are
							// handled.
							if ( --remain_num == 0 ) {
								break;
							}
						}
					}
				}
			}
		} // end of method Process
	} // end of class EeL_btl_crumble01_km03_a04p0
} // end of namespace eel
