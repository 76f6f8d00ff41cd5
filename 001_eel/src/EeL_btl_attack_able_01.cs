/*
 * Builds a two-part particle effect. IS passes the packed setup string B to _init, and O turns a
 * part index, 0 or 1, into a new part object. Each part owns one Block of 16 particle slots tied
 * to a 16-quad mesh. Every Update, a part first emits into free slots at the plug's position while
 * the plug is enabled and CanEmit allows it. It then ages each live particle, frees any past its
 * lifetime, rewrites each remaining quad's position, edges and color, and copies m_verts back to
 * the mesh.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	[AddComponentMenu("EeL/EeL_btl_attack_able_01")]
	public class EeL_btl_attack_able_01 : rymFXScript
	{
		/// <summary>
		/// Opaque setup data, read only by the _init call in IS.
		/// </summary>
		const string B = "AgMAAwACMWMyAAI1YzIAB2VmX2xvY2tfYQCAHgAAAA8AAAAeAAAAAQAAAAAAAAAAAAAAAAAAAAAAAAAOAAAA/////wAAAAAAAAEAECcBAAAAAAAAAIA/AAAAAAAAAAAQJwIAAAAAAAAAgD8AAAAAAQAAABAnAAAAAAAAAACAPwAAAAAAAAAA+CoCANQrAAADAAAAAAAAAM3MzD4AAIA/AACAQAAAgEAAAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/3isAAAMAAAAAAAAAAACAPgAAgD8AAIA/AACAPwAAgD8AAAAAAACAPwAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD/gLgEAqC8AAAAAAAAWTgAAECcAAAAAAAAAAAA/AAAAAAAAAAD4KgEA3isAAAMAAAAAAAAAAACAPgAAgD8AAIA/AACAPwAAgD8AAAAAAACAPwAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD/gLgEAqC8BAAAAAAAWTgAAFk4AABZOAACwTwAAMHUAAA==";

		override protected void IS()
		{
			_init(B);
		}

		/// <summary>
		/// Maps a part index to a fresh part: 0 and 1 are the only cases, and any other index gives
		/// null.
		/// </summary>
		protected override rymFXObject O(int i, object[] o)
		{
			switch (i) {
				case 0x00: return new EeL_btl_attack_able_01p0();
				case 0x01: return new EeL_btl_attack_able_01p1();
			}

			return null;
		}

		public override uint GetStamp()
		{
			return 2014071712u;
		}

		public override string GetName()
		{
			return "EeL_btl_attack_able_01";
		}
	}

	/// <summary>
	/// Part 0 emits one particle every 60 frames, and each lives 60 frames. It turns one full
	/// rotation over its life at a fixed 0.3 size, and its red and green cycle while blue and alpha
	/// follow the plug color.
	/// </summary>
	class EeL_btl_attack_able_01p0 : rymFXParticle2Base
	{
		Block[] m_blocks = new Block[1];

		public EeL_btl_attack_able_01p0() : base( 0 )
		{
		}

		public override void Init()
		{
			m_max_ptcl_num = 1;

			Vector2[] uvs = new Vector2[4];
			uvs[0] = new Vector2(0.000000f ,0.000000f );
			uvs[1] = new Vector2(1.000000f ,0.000000f );
			uvs[2] = new Vector2(0.000000f ,1.000000f );
			uvs[3] = new Vector2(1.000000f ,1.000000f );

			SetTwoColors(new Color(0.033268f, 0.127202f, 1.000000f, 0.000000f), 0.000000f, 2.000000f );
			// The 16 quads match the 16 slots of the single block, and all use the four UVs above.
			InitMesh( 16, new Color(1.0f, 1.0f, 1.0f, 1.0f) * m_plug.real_color, uvs );

			for (int i = 0; i < 1; ++i) {
				// i << 6 gives block i a 64-vertex range, 16 quads of 4 vertices. With one block,
				// idx_top is 0.
				m_blocks[i] = new Block( i << 6 );
			}
		}

		public override void Update( Camera camera, float elapsed_frame )
		{
			UpdateEmitEtcPtcl( elapsed_frame, m_fx.GetCurFrame(), true );
			// The vertex edits made through SetVtxPos reach the Unity mesh only when the array is
			// assigned back here.
			m_mesh.vertices = m_verts; /* <-- mesh更新 */
		}

		/// <summary>
		/// One particle slot. frame == float.MaxValue marks it free. A negative frame marks a
		/// particle born partway into the current step, and any other value is its age in frames.
		/// </summary>
		class Ptcl
		{
			public Vector3 pos;		// local pos
			public Vector3 init_pos;	// global pos

			// ptcl work
			public float frame = float.MaxValue;
		}

		class Block
		{
			/// <summary>
			/// The count of live slots, used by UpdatePtcl to skip empty blocks and to stop after
			/// the last live slot.
			/// </summary>
			public int use_count;
			public int idx_top;

			public Ptcl[] ptcls = new Ptcl[16];

			public Block( int idx )
			{
				idx_top = idx;

				for (int i = 0; i < 16; ++i) {
					ptcls[i] = new Ptcl();
				}
			}
		}

		/// <summary>
		/// m_emit_frame counts down by the elapsed frames, and every time it reaches 0 a birth
		/// happens and 60 is added, so a long step can emit several times. f is how late that birth
		/// is, and a birth more than 60 frames late is skipped because it would already be dead.
		/// For example, m_emit_frame 10 and elapsed 25 give -15, so a particle starts with frame
		/// -15 and the timer becomes 45.
		/// </summary>
		void UpdateEmitEtcPtcl( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			float frame = cur_frame - m_plug.start;

			bool is_enable = m_plug.IsEnable( cur_frame );

			if (is_enable && CanEmit())
			{
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0.0f) {
					Vector3 init = m_plug.transform.position;

					for(; m_emit_frame <= 0.0f; m_emit_frame += 60.0f)
					{
						float c = frame;
						float param = c / m_plug.frame_num;

						float f = -m_emit_frame;
						if (f <= 60.0f)
						{
							// select block
							Ptcl ptcl = null;
							// The search resumes from the stored slot, and n counts failed checks.
							// Once n reaches 0 after a full pass, the search ends with ptcl still
							// null.
							int x = m_find_x;
							int y = m_find_y;

							for (int n = 16; n > 0; ) {
								Block block = m_blocks[y];
								while (x < 16) {
									if (block.ptcls[x].frame == float.MaxValue) {
										ptcl = block.ptcls[x];
										block.use_count++;
										m_active_num ++;

										m_find_x = x+1;
										m_find_y = y;
										n = 0;
										break;
									}
									++x;
									--n;
								}
								x = 0;
								if (++y >= 1) y = 0;
							}
							m_find_x = x;
							m_find_y = y;

							// With no free slot, this birth is dropped, but the timer still moves
							// on by 60.
							if (ptcl == null) continue;

							// The negative age records the late start, and UpdatePtcl turns it
							// positive on the next aging step.
							ptcl.frame = -f;
							ptcl.init_pos = init;
							ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0.0f;
						}
					}
				}
			}

			// update
			UpdatePtcl( elapsed_frame );
		}

		/// <summary>
		/// Ages and redraws every live particle. When elapsed_frame &lt;= 0 (is_wait), ages stay as
		/// they are and the quads are rebuilt from the current age. Otherwise, a particle older
		/// than 60 frames has its quad cleared and its slot freed.
		/// </summary>
		void UpdatePtcl( float elapsed_frame )
		{
			Vector3 global;
			Vector3 scale;
			Vector3 pos;
			Vector3 _right;
			Vector3 _left;
			Quaternion global_rot;
			rymMatrix3x3 global_mtx;

			// get global
			bool is_valid = GetTRS(out global, out global_rot, out scale, out global_mtx, out pos, out _right, out _left);

			bool is_wait = elapsed_frame <= 0.0f;

			Color _col = m_plug.real_color;
			Color end_col;
			end_col = new Color();
			m_update_color = true;
			// Blue and alpha are taken straight from the plug color, and red and green are set per
			// particle below.
			end_col.b = _col.b;
			end_col.a = _col.a;

			Quaternion rot;
			rot = new Quaternion();

			// The quad edge factors are 0.3 times the transform scale in x and y.
			Vector3 vscl = new Vector3( 0.3f, 0.3f, 1.0f );
			vscl.x *= scale.x;
			vscl.y *= scale.y;
			vscl.z *= scale.z;

			Vector2[] uvs = m_uvs;
			Color[] colors = m_colors;

			foreach (Block block in m_blocks)
			{
				if (block == null) break;

				if (block.use_count <= 0) continue;

				int num = block.use_count;

				// Slots are walked from 15 down, and num counts the live slots still to handle so
				// the loop can end early.
				for (int i = 15; i >= 0; --i)
				{
					Ptcl ptcl = block.ptcls[i];
					if (ptcl.frame == float.MaxValue) continue;

					// Each slot's quad starts 4 vertices after the previous one, so slot 3 begins
					// at idx_top + 12.
					int v2 = block.idx_top + (i<<2);

					float a, b, d;
					if (is_wait) {
						d = ptcl.frame;
						// a is the age as a fraction of the 60-frame life, d / 60.
						a = d * 0.016667f;
					} else {
						if (ptcl.frame >= 0.0f) {
							b = elapsed_frame;
							ptcl.frame += b;
						} else {
							// A late-born particle with frame -15 gets age 15 here, and this
							// step's elapsed time is not added on top.
							b = -ptcl.frame;
							ptcl.frame = b;
						}
						if (ptcl.frame > 60.0f) {
							ClearVtx( v2 );

							ptcl.frame = float.MaxValue;
							block.use_count--;
							m_active_num --;

							if (--num == 0) break;
							continue;
						}
						d = ptcl.frame;
						a = d * 0.016667f;
					}

					// An angle of -2π·a makes exactly one full turn over the 60-frame life.
					rymUtil.QuaternionZXY( out rot, -6.283185f*a, 0.0f, 0.0f );

					float x, y;
					// e is age/30, wrapped to its fractional part when above 1, and forms a
					// triangle wave. On the rising half, y goes 0→0.628 and x goes 0.252→1, and
					// the falling half takes them back. For example, age 7.5 gives e = 0.25,
					// doubled to 0.5, so y ≈ 0.314 and x ≈ 0.626.
					float e = d*0.033333f;
					if( e > 1.0f ){ e -= (int)e; }
					if( e < 0.5f ){
						e *= 2.0f;
						y = 0.628180f*e;
						x = 0.252446f + 0.747554f*e;
					}else{
						e = (e-0.5f)*2.0f;
						y = 0.628180f + -0.628180f*e;
						x = 1.0f + -0.747554f*e;
					}
					// The wave scales only the red and green of the plug color.
					end_col.r = _col.r*y;
					end_col.g = _col.g*x;

					// ptcl.pos is set to zero at birth and is not moved in this class, so pos
					// starts at the origin either way.
					if (is_valid) {
						pos.x = ptcl.pos.x*scale.x;
						pos.y = ptcl.pos.y*scale.y;
						pos.z = ptcl.pos.z*scale.z;
					} else {
						pos = ptcl.pos;
					}
					global_mtx.GetRotate( out pos, ref pos );
					rymUtil.QuaternionMul( ref rot, ref global_rot );
					// world position
					pos.x += global.x;
					pos.y += global.y;
					pos.z += global.z;
					// Rot2Vec runs between adding and removing global, so pos ends as the rotated
					// local offset, and _right and _left come from rot, which now includes
					// global_rot.
					Rot2Vec( out _right, out _left, ref rot );
					pos.x -= global.x;
					pos.y -= global.y;
					pos.z -= global.z;
					// mdl->blp: local (local_rot)

					_right.x *= vscl.x;
					_right.y *= vscl.x;
					_right.z *= vscl.x;
					_left.x *= vscl.y;
					_left.y *= vscl.y;
					_left.z *= vscl.y;
					SetVtxPos( v2, ref pos, ref _right, ref _left );

					SetVtxColor( colors, v2, ref end_col );

					// The loop stops once every live slot in this block has been drawn.
					if (--num == 0) break;
				}
			}
		}
	}

	/// <summary>
	/// Part 1 emits every 5 frames, and each particle lives 10 frames. Its size shrinks from 10× to
	/// 1× of 0.3 times the scale, and its alpha rises from 0 to the plug's alpha.
	/// </summary>
	class EeL_btl_attack_able_01p1 : rymFXParticle2Base
	{
		Block[] m_blocks = new Block[1];

		public EeL_btl_attack_able_01p1() : base( 1 )
		{
		}

		public override void Init()
		{
			m_max_ptcl_num = 2;

			Vector2[] uvs = new Vector2[4];
			uvs[0] = new Vector2(0.000000f ,0.000000f );
			uvs[1] = new Vector2(1.000000f ,0.000000f );
			uvs[2] = new Vector2(0.000000f ,1.000000f );
			uvs[3] = new Vector2(1.000000f ,1.000000f );

			SetTwoColors(new Color(0.033268f, 0.127202f, 1.000000f, 0.000000f), 0.000000f, 2.000000f );
			InitMesh( 16, new Color(1.0f, 1.0f, 1.0f, 1.0f) * m_plug.real_color, uvs );

			for (int i = 0; i < 1; ++i) {
				m_blocks[i] = new Block( i << 6 );
			}
		}

		public override void Update( Camera camera, float elapsed_frame )
		{
			UpdateEmitEtcPtcl( elapsed_frame, m_fx.GetCurFrame(), true );
			m_mesh.vertices = m_verts; /* <-- mesh更新 */
		}

		class Ptcl
		{
			public Vector3 pos;		// local pos
			public Vector3 init_pos;	// global pos

			// ptcl work
			public float frame = float.MaxValue;
		}

		class Block
		{
			public int use_count;
			public int idx_top;

			public Ptcl[] ptcls = new Ptcl[16];

			public Block( int idx )
			{
				idx_top = idx;

				for (int i = 0; i < 16; ++i) {
					ptcls[i] = new Ptcl();
				}
			}
		}

		void UpdateEmitEtcPtcl( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			float frame = cur_frame - m_plug.start;

			bool is_enable = m_plug.IsEnable( cur_frame );

			if (is_enable && CanEmit())
			{
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0.0f) {
					Vector3 init = m_plug.transform.position;

					for(; m_emit_frame <= 0.0f; m_emit_frame += 5f)
					{
						float c = frame;
						float param = c / m_plug.frame_num;

						float f = -m_emit_frame;
						// Births more than 10 frames late are skipped. m_emit_count stops emission
						// after 2 births, and it is raised before the slot search, so a birth with
						// no free slot still counts.
						if (f <= 10f && m_emit_count < 2 )
						{
							m_emit_count ++;
							// select block
							Ptcl ptcl = null;
							int x = m_find_x;
							int y = m_find_y;

							for (int n = 16; n > 0; ) {
								Block block = m_blocks[y];
								while (x < 16) {
									if (block.ptcls[x].frame == float.MaxValue) {
										ptcl = block.ptcls[x];
										block.use_count++;
										m_active_num ++;

										m_find_x = x+1;
										m_find_y = y;
										n = 0;
										break;
									}
									++x;
									--n;
								}
								x = 0;
								if (++y >= 1) y = 0;
							}
							m_find_x = x;
							m_find_y = y;

							if (ptcl == null) continue;

							ptcl.frame = -f;
							ptcl.init_pos = init;
							ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0.0f;
						}
					}
				}
			}

			// update
			UpdatePtcl( elapsed_frame );
		}

		void UpdatePtcl( float elapsed_frame )
		{
			Vector3 global;
			Vector3 scale;
			Vector3 pos;
			Vector3 _right;
			Vector3 _left;
			Quaternion global_rot;
			rymMatrix3x3 global_mtx;

			// get global
			bool is_valid = GetTRS(out global, out global_rot, out scale, out global_mtx, out pos, out _right, out _left);

			bool is_wait = elapsed_frame <= 0.0f;

			Color _col = m_plug.real_color;
			Color end_col;
			end_col = new Color();
			m_update_color = true;
			end_col.b = _col.b;

			Quaternion rot;
			rot = new Quaternion();

			Vector3 vscl = new Vector3( 1.0f, 1.0f, 1.0f );

			Vector2[] uvs = m_uvs;
			Color[] colors = m_colors;

			foreach (Block block in m_blocks)
			{
				if (block == null) break;

				if (block.use_count <= 0) continue;

				int num = block.use_count;

				for (int i = 15; i >= 0; --i)
				{
					Ptcl ptcl = block.ptcls[i];
					if (ptcl.frame == float.MaxValue) continue;

					int v2 = block.idx_top + (i<<2);

					float a, b, d;
					if (is_wait) {
						d = ptcl.frame;
						// a is the age as a fraction of the 10-frame life, d / 10.
						a = d * 0.1f;
					} else {
						if (ptcl.frame >= 0.0f) {
							b = elapsed_frame;
							ptcl.frame += b;
						} else {
							b = -ptcl.frame;
							ptcl.frame = b;
						}
						if (ptcl.frame > 10f) {
							ClearVtx( v2 );

							ptcl.frame = float.MaxValue;
							block.use_count--;
							m_active_num --;

							if (--num == 0) break;
							continue;
						}
						d = ptcl.frame;
						a = d * 0.1f;
					}

					rymUtil.QuaternionZXY( out rot, -6.283185f*a, 0.0f, 0.0f );

					float x, y;
					// The size factor falls linearly from 10 at birth to 1 at age 10. For example,
					// age 5 gives a = 0.5, so x = 5.5 and vscl.x = 1.65.
					x = 10f + -9f*a;
					y = 10f + -9f*a;
					vscl.x = 0.3f*x;
					vscl.y = 0.3f*y;

					float e = d*0.033333f;
					if( e > 1.0f ){ e -= (int)e; }
					if( e < 0.5f ){
						e *= 2.0f;
						y = 0.628180f*e;
						x = 0.252446f + 0.747554f*e;
					}else{
						e = (e-0.5f)*2.0f;
						y = 0.628180f + -0.628180f*e;
						x = 1.0f + -0.747554f*e;
					}
					end_col.r = _col.r*y;
					end_col.g = _col.g*x;
					float f;
					f = a;
					// Alpha equals a, so it is 0 at birth and reaches the full plug alpha at age
					// 10.
					end_col.a = _col.a*f;

					if (is_valid) {
						pos.x = ptcl.pos.x*scale.x;
						pos.y = ptcl.pos.y*scale.y;
						pos.z = ptcl.pos.z*scale.z;
					} else {
						pos = ptcl.pos;
					}
					global_mtx.GetRotate( out pos, ref pos );
					rymUtil.QuaternionMul( ref rot, ref global_rot );
					// world position
					pos.x += global.x;
					pos.y += global.y;
					pos.z += global.z;
					Rot2Vec( out _right, out _left, ref rot );
					pos.x -= global.x;
					pos.y -= global.y;
					pos.z -= global.z;
					// mdl->blp: local (local_rot)

					{
						// Scale multiplies the edges here because vscl is rebuilt for each
						// particle without it.
						x = scale.x;
						y = scale.y;
						_right.x *= (vscl.x*x);
						_right.y *= (vscl.x*x);
						_right.z *= (vscl.x*x);
						_left.x *= (vscl.y*y);
						_left.y *= (vscl.y*y);
						_left.z *= (vscl.y*y);
					}
					SetVtxPos( v2, ref pos, ref _right, ref _left );

					SetVtxColor( colors, v2, ref end_col );

					if (--num == 0) break;
				}
			}
		}
	}
}
