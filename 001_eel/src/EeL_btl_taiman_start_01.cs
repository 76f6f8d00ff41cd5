/*
 * Defines an effect component that passes a packed data string to its base class at startup and
 * builds its parts by index, and two particle emitters for the first two of those parts. Each
 * emitter keeps a pool of 16 particle slots in a single block and emits one particle per 8 frames
 * while its plug is enabled. Each particle moves along local +x at a speed that falls over a
 * 40-frame life, while its quad narrows and fades. Update calls E, which may first fast-forward a
 * skipped start, then emits, then calls P to age particles and write their vertices and colors.
 * Update then copies m_verts into the mesh, and Draw stays hidden until the catch-up has passed
 * the plug's first frame.
 */
namespace eel {
	using rhyme;
	using UnityEngine;

	/// <summary>
	/// Registers the effect in Unity's Add Component menu; the class supplies its data string, part
	/// factory, stamp and name to the rymFXScript base.
	/// </summary>
	[AddComponentMenu("EeL/EeL_btl_taiman_start_01")]
	public class EeL_btl_taiman_start_01 : rymFXScript {
		/// <summary>
		/// Packed effect data handed to the base class by IS; the string is opaque here and
		/// declared new to hide an inherited member of the same name.
		/// </summary>
		private readonly static new string B =
			"FQQABAADAAQABAADAAM3AAMAAzYAAzIAAwADAAMAAwADAAMABAADMQADAAMxAAMAAjEAAjEAAjEAAjEAAjEAAjEAAjEAAjMAAjVfMgACNQACMV8yAIqKioqKAjEAAjEAAjMAAjNfMgACNQAHZWZfdGlyZV9hAIAHZWZfdGlyZQCAgIIHZWZfc21va2VfYQAHZWZfbGluZV9jAAdlZl9mbGFzaF9iAAdlZl9saW5lX2QAB2VmX3RleHRfbgCKiooHZWZfdGV4dF9kAI4AB2VmX3RleHRfbwAHZWZfZmxhcmVfZACSB2VmX2ZsYXJlX2EAtAAAALQAAAC0AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAOAAAA/////wAAAAAAAAEAECcMAAAAAAAAAIA/AAAAAAAAAAAQJwIAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAAAAAAAAAAAAAHpDECcCAAAAAAAAAIA/AAAAAAAAAAD4KgEAwCsAAAUAAAAAAAAACtejPc3MzD1mZmY/AACAPwAAFsQAAAAAAAAAAAAAAAAAAAAAAAAAAAAAcMIAAAAAAAAAAAAAcMIAAAAAAAAAAAAAFsQAAAAAAAAAAOAuAQBELwAAAAAAAAAAAAAAAAAAAAAAQwAAAEMAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAIA/AACAPxAnAAAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAAKDDAAAAAAAAAADgLgEARC8AAAEAAAAAAAAAAQEAAAAAAEQAAABDAAAAAAAAAAAAAAAAAAAAAG8SgzoAAAAACtcjPAAAgD8WTgAAECcAAAAAAAAAAIA/AQAAAAAAAAD4KgEAXCsAAAAAAMQAAAAAAAAAAOAuAQCoLwAAAAAAABZOAAAWTgAAECcBAAAAAAAAAIA/AAAAAAAAAAD4KgEAZisAAAAAAAAAAAAA2w9JQBAnAgAAAAAAAACAPwAAAAAAAAAA+CoBAMArAAAFAAAAAAAAAArXoz3NzMw9ZmZmPwAAgD8AABbEAAAAAAAAAAAAAAAAAAAAAAAAAAAAAHDCAAAAAAAAAAAAAHDCAAAAAAAAAAAAABbEAAAAAAAAAADgLgEARC8AAAMAAAAAAAAAAAAAAAAAAEMAAABDAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAACAPwAAgD8QJwAAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAACgwwAAAAAAAAAA4C4BAEQvAAAEAAAAAAAAAAEBAAAAAABEAAAAQwAAAAAAAAAAAAAAAAAAAABvEoM6AAAAAArXIzwAAIA/Fk4AABAnAAAAAAAAAACAPwEAAAAAAAAA+CoBAFwrAAAAAADEAAAAAAAAAADgLgEAqC8BAAAAAAAWTgAAFk4AABZOAAAWTgAAECcAAHALtj3NzEw/AAAAAAAAAAD4KgEAXCsAAAAAAAAAAAAAAABIQ+AuBACoLwIAAAAAAKgvAwAAAAAAqC8EAAAAAACoLwUAAAAAABZOAAAQJwYAAAAAAAAAgD8AAAAAAAAAAPgqAQDeKwAAFAAAAAAAAADNzEw9zczMPZqZGT7NzEw+AACAPpqZmT4zM7M+zczMPmZm5j4AAAA/zcwMP5qZGT9mZiY/MzMzPwAAQD/NzEw/mplZP2ZmZj8AAIA/AACAP83MTD/NzMw+AACAPwAAQD8AAAAAAAAAAAAAgD8AAIA/zcxMP83MzD4AAIA/AABAPwAAAAAAAAAAAACAPwAAgD/NzEw/zczMPgAAgD8AAEA/AAAAAAAAAAAAAIA/AACAP83MTD/NzMw+AACAPwAAQD8AAAAAAAAAAAAAgD8AAIA/zcxMP83MzD4AAIA/AABAPwAAAAAAAAAAAACAPwAAgD/NzEw/zczMPgAAgD8AAEA/AAAAAAAAAAAAAIA/AACAP83MTD/NzMw+AACAPwAAQD8AAAAAAAAAAAAAgD8AAIA/zcxMP83MzD4AAIA/AABAPwAAAAAAAAAAAACAPwAAgD/NzEw/zczMPgAAgD8AAEA/AAAAAAAAAAAAAIA/AACAP83MTD/NzMw+AACAPwAAQD8AAAAAAAAAAAAAAAAQJwAAKo7jPQAAgD8AAAAAAAAAAPgqAQBcKwAAAACWwwAAAAAAAAAA4C4BAKgvBgAAAAAAFk4AABAnAADBqio+AACAPwAAAAAAAAAA+CoBAFwrAAAAADTDAAAAAAAAAADgLgEAqC8HAAAAAAAWTgAAECcAACqOYz4AAIA/AAAAAAAAAAD4KgEAXCsAAAAAcMIAAAAAAAAAAOAuAQCoLwgAAAAAABZOAAAQJwAA6ziOPgAAgD8AAAAAAAAAAPgqAQBcKwAAAABwQgAAAAAAAAAA4C4BAKgvCQAAAAAAFk4AABAnAACfqqo+AACAPwAAAAAAAAAA+CoBAFwrAAAAADRDAAAAAAAAAADgLgEAqC8KAAAAAAAWTgAAECcAAJ+qqj4AAIA/AAAAAAAAAAD4KgEAXCsAAAAAlkMAAAAAAAAAAOAuAQCoLwsAAAAAABZOAAAWTgAAECcDADMzsz4AAIA/AAAAAAAAAAD4KgEAXCsAAAAAAAAAABbDAAAAABAnAAAAAAAAZmZmPwAAAAAAAAAA+CoCAGYrAAAAAAAAAAAAAMK4sj3eKwAABAAAAAAAAACamRk+ZmZmPwAAgD8AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAACAPwAAAAAAAAAAAAAAAAAAgD8AAAAAAAAAAAAAAAAAAAAA4C4BAEQvAAAQAAAAAAAAAAEBAAAAgLtEAACgQgAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAgD8AAIA/Fk4AABAnAAAAAAAAAACAPwAAAAAAAAAA4C4BAKgvDAAAAAAAFk4AABAnAACPwvU8AACAPwAAAAAAAAAA4C4CAKgvDQAAAAAAqC8OAAAAAAAWTgAAFk4AABAnAABwC7Y9O45jPwAAAAAAAAAA4C4BAKgvDwAAAAAAFk4AABAnAAB+qqo9AACAPwAAAAAAAAAAyDIBACwzAAAAAAAAAQAAABZOAAAQJwAAKo5jPgAAgD8AAAAAAAAAAMgyAQAsMwAAAQAAAAEAAAAWTgAAECcAAOs4jj4AAIA/AAAAAAAAAADIMgEALDMAAAIAAAABAAAAFk4AABAnAACfqqo+AACAPwAAAAAAAAAAyDIBACwzAAADAAAAAQAAABZOAAAQJwAAdhzHPgAAgD8AAAAAAAAAAMgyAQAsMwAABAAAAAEAAAAWTgAAECcAACqO4z4AAIA/AAAAAAAAAADIMgEALDMAAAUAAAABAAAAFk4AABAnAAAAAAA/AACAPwAAAAAAAAAAyDIBACwzAAAGAAAAAQAAABZOAAAWTgAAsE8HAAAAAAABAAAAAAAAAAAAgD8AAAAAAAAAAAwABgBzZV84NDMAAAEAAAABAAAAAAAAAAAAgD8AAAAAAAAAAAwABgBzZV84MDMAAAIAAAABAAAAAAAAAAAAgD8AAAAAAAAAAAwABgBzZV84MDMAAAMAAAABAAAAAAAAAAAAgD8AAAAAAAAAAAwABgBzZV84MDMAAAQAAAABAAAAAAAAAAAAgD8AAAAAAAAAAAwABgBzZV84MDMAAAUAAAABAAAAAAAAAAAAgD8AAAAAAAAAAAwABgBzZV84MDMAAAYAAAABAAAAAAAAAAAAgD8AAAAAAAAAAAwABgBzZV84MDAAADB1AAA="
		;
		/// <summary>
		/// Initialization hook: passes the packed data to the base class, which drives all later
		/// setup.
		/// </summary>
		protected override void IS() { base._init(B); }
		/// <summary>
		/// Part factory: each index from 0 to 15 gets a fresh instance of its own particle class,
		/// so every call builds a new object rather than sharing one.
		/// </summary>
		protected override rymFXObject O(int i, object[] o) {
			switch (i) {
			case 0: return new EeL_btl_taiman_start_01p0();
			case 1: return new EeL_btl_taiman_start_01p1();
			case 2: return new EeL_btl_taiman_start_01p2();
			case 3: return new EeL_btl_taiman_start_01p3();
			case 4: return new EeL_btl_taiman_start_01p4();
			case 5: return new EeL_btl_taiman_start_01p5();
			case 6: return new EeL_btl_taiman_start_01p6();
			case 7: return new EeL_btl_taiman_start_01p7();
			case 8: return new EeL_btl_taiman_start_01p8();
			case 9: return new EeL_btl_taiman_start_01p9();
			case 10: return new EeL_btl_taiman_start_01p10();
			case 11: return new EeL_btl_taiman_start_01p11();
			case 12: return new EeL_btl_taiman_start_01p12();
			case 13: return new EeL_btl_taiman_start_01p13();
			case 14: return new EeL_btl_taiman_start_01p14();
			case 15: return new EeL_btl_taiman_start_01p15();
			}
			// Any index outside 0 to 15 yields null.
			return null;
		}
		public override uint GetStamp() { return 2014103114; }
		/// <summary>
		/// Returns the same string used for the class and its menu entry.
		/// </summary>
		public override string GetName() { return "EeL_btl_taiman_start_01"; }
	}

	/// <summary>
	/// Particle emitter for part 0; all of its state lives in the block pool and in emit and search
	/// counters inherited from rymFXParticle2Base.
	/// </summary>
	internal class EeL_btl_taiman_start_01p0 : rymFXParticle2Base {
		/// <summary>
		/// Serves as both the slot count of a block and the quad count passed to InitMesh.
		/// </summary>
		const int PTCL_MAX = 16;

		/// <summary>
		/// A frame of float.MaxValue marks a free slot; a negative frame marks a particle emitted
		/// this update, whose first pass in P turns it into its real age.
		/// </summary>
		class Ptcl {
			public float frame = float.MaxValue;
			public Vector3 pos, init_pos, speed;
		}
		/// <summary>
		/// use_count is the number of live slots; a slot's first vertex is idx_top plus four times
		/// its index, so block 0 covers vertices 0 to 63.
		/// </summary>
		class Block {
			public int use_count, idx_top;
			public Ptcl[] ptcls = new Ptcl[PTCL_MAX];
			public Block(int idx) {
				idx_top = idx;
				for (int i = 0; i < PTCL_MAX; ++i) {
					ptcls[i] = new Ptcl();
				}
			}
		}
		/// <summary>
		/// Only one block exists, so the slot search always wraps back to block 0.
		/// </summary>
		Block[] m_blocks = new Block[1];

		public EeL_btl_taiman_start_01p0() : base(2) {/**/}

		/// <summary>
		/// Starts with m_is_skip_calc_now set so Draw stays hidden until E's catch-up passes the
		/// plug's first frame, then builds a 16-quad mesh tinted by the plug color.
		/// </summary>
		public override void Init() {
			m_is_skip_calc_now = true;
			m_max_ptcl_num = 5;
			Vector2[] uvs = new Vector2[4]{
				new Vector2(-0f,1f),new Vector2(0f,-0f),
				new Vector2(1f,1f),new Vector2(1f,0f),
			};
			this.InitMesh(PTCL_MAX,new Color(1f,1f,1f,1f) * this.m_plug.real_color,uvs);
			//Set Blocks
			for (int i = 0; i < 1; ++i) {
				m_blocks[i] = new Block(i * 64);
			}
		}

		/// <summary>
		/// E must run first, since P writes m_verts and the mesh only sees them once they are
		/// assigned here.
		/// </summary>
		public override void Update(Camera camera,float elapsed_frame) {
			this.E(elapsed_frame,m_fx.GetCurFrame(),true);
			this.m_mesh.vertices = this.m_verts;
		}
		/// <summary>
		/// While not looped, the plug's first frame is stretched to 40 frames (frame f below 1 maps
		/// to 40f, later frames to f+39), so a full particle life is simulated at once. Example:
		/// frame 1.5 with elapsed 1 gives s=0.5 -&gt; 20 and e=40.5, so one recursive call advances
		/// 20.5 frames.
		/// </summary>
		void E(float elapsed_frame,float cur_frame,bool enable_skip) {
			float frame = cur_frame - this.m_plug.start;
			bool is_enable = this.m_plug.IsEnable(cur_frame);
			if (enable_skip && !this.m_looped && is_enable && elapsed_frame > 0) {
				float s = frame - elapsed_frame;
				// A negative s, meaning the previous update came before the plug start, is left
				// unmapped, which lengthens the catch-up step.
				if (s >= 0) {
					if (s < 1) {
						s = 40 * (s / 1);
					} else {
						s = (s - 1) + (40);
					}
				}
				float e;
				if (frame < 1) {
					e = 40 * (frame / 1);
				} else {
					// Once real plug time reaches one frame the catch-up has covered a full life,
					// so drawing is allowed.
					m_is_skip_calc_now = false;
					e = (frame - 1) + (40);
				}
				// enable_skip is false here so the recursive call takes the normal path and cannot
				// recurse again.
				this.E(e - s,this.m_plug.start + e,false);
				return;
			}
			if (is_enable && this.CanEmit()) {
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0) {
					Vector3 emit_pos = m_plug.transform.position;
					// Each pass emits one particle and adds 8, so a long update emits several.
					// Example: m_emit_frame 3 with elapsed 20 gives -17, emitting at spans 17, 9
					// and 1 and leaving 7.
					for (; m_emit_frame <= 0; m_emit_frame += 8) {
						float true_frame = frame % m_plug.frame_num;
						float t = true_frame / m_plug.frame_num;
						// frame_span is how many frames ago this particle should have been born;
						// only spans within the 40-frame life take a slot, since older ones would
						// already have died.
						float frame_span = (- m_emit_frame);
						if (frame_span <= 40) {
							Ptcl ptcl = null;
							// Scans at most PTCL_MAX slots starting from the stored cursor, taking
							// the first free one.
							int j = m_find_x, k = m_find_y;
							for (int l = PTCL_MAX; l > 0;) {
								Block block = this.m_blocks[k];
								for (; j < PTCL_MAX; ++j, --l) {
									if (block.ptcls[j].frame == float.MaxValue) {
										ptcl = block.ptcls[j];
										++block.use_count;
										++this.m_active_num;
										m_find_x = j + 1;
										m_find_y = k;
										l = 0;
										break;
									}
								}
								j = 0;
								if (++k >= 1) {
									k = 0;
								}
							}
							m_find_x = j;
							m_find_y = k;
							// With every slot busy the particle is dropped, but the 8-frame
							// cadence still advances.
							if (ptcl == null) {
								continue;
							}
							// Storing the age as a negative frame makes P move the particle by
							// that whole span on its first pass.
							ptcl.frame = -frame_span;
							ptcl.init_pos = emit_pos;
							// Each particle starts at the local origin heading along +x; speed
							// only sets the direction, while P's curve sets its size.
							ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
							ptcl.speed.x = 1;
							ptcl.speed.y = 0;
							ptcl.speed.z = 0;
						}
					}/*for (; m_emit_frame <= 0; m_emit_frame += 8)*/
				}
			}
			this.P(elapsed_frame);
		}
		/// <summary>
		/// Ages, moves and lays out every live particle, then writes its quad vertices and color.
		/// </summary>
		void P(float elapsed_frame) {
			Vector3 plug_pos,plug_scale;
			Vector3 pos, w, up, right;
			Quaternion plug_quat;
			rymMatrix3x3 rot_mat;
			// GetTRS supplies the plug's position, scale and rotation matrix used to place each
			// quad.
			bool trs_flg = this.GetTRS(out plug_pos,out plug_quat,out plug_scale,out rot_mat,out pos,out w,out up);
			bool frame_progress = elapsed_frame > 0;
			Color real_color = this.m_plug.real_color;
			Color color = new Color();
			// Being set true just before, m_update_color makes update_color true, so full vertex
			// colors are written.
			m_update_color = true;
			color.r = real_color.r;
			color.g = real_color.g;
			color.b = real_color.b;
			bool update_color = m_plug.update_color || m_update_color;
			Vector3 w_vec = new Vector3(1,0,0);
			Vector3 h_vec = new Vector3(0,1,0);
			Vector3 size = new Vector3(1,1,1);
			Vector2[] uvs = this.m_uvs;
			Color[] colors = this.m_colors;
			//Update Ptcls
			for (int i1 = 0,s1 = this.m_blocks.Length; i1 < s1; ++i1) {
				Block block = this.m_blocks[i1];
				if (block == null) {
					break;
				}
				if (block.use_count > 0) {
					int use_count = block.use_count;
					// Walks slots from last to first; the local use_count lets the loop stop once
					// every live particle has been visited.
					for (int i2 = PTCL_MAX - 1; i2 >= 0; --i2) {
						Ptcl ptcl = block.ptcls[i2];
						if (ptcl.frame != float.MaxValue) {
							// Each particle owns 4 consecutive vertices starting at idx_vtx.
							int idx_vtx = block.idx_top + (i2 << 2);
							//Process Life
							float true_frame,t,step;
							if (frame_progress) {
								{
									// An already aged particle moves by elapsed_frame; a new one
									// takes its stored span as both age and step, e.g. frame -17
									// becomes age 17 with step 17.
									if (ptcl.frame >= 0) {
										step = elapsed_frame;
										ptcl.frame += step;
									} else {
										step = -ptcl.frame;
										ptcl.frame = step;
									}
								}
								// Past 40 frames the quad is cleared and the slot freed for reuse.
								if (ptcl.frame > 40) {
									this.ClearVtx(idx_vtx);
									ptcl.frame = float.MaxValue;
									--block.use_count;
									--m_active_num;
									// use_count counts the live particles still to visit, so the
									// loop stops early once all are seen.
									if (--use_count == 0) {
										break;
									}
									continue;
								}
								true_frame = ptcl.frame;/**/
								// t is normalized age, from 0 at birth to 1 at 40 frames.
								t = true_frame / 40;/**/
								{
									// Speed stays at 15 per frame until t=0.6, then falls
									// quadratically to 1 at t=1; at t=0.8, n=0.5, so speed is
									// 15-14*0.25=11.5, applied to the whole step.
									float speed;
									float n = t;
									if (n < 3.0f / 5.0f) {n *= 5.0f / 3.0f;
										speed = 15f;
									} else {
										n = (n - 3.0f / 5.0f) / 2.0f * 5.0f;
										n *= n;
										speed = 15f + (-14f) * n;
									}
									step = speed * step;
								}
								ptcl.pos.x += (ptcl.speed.x * step);
								ptcl.pos.y += (ptcl.speed.y * step);
								ptcl.pos.z += (ptcl.speed.z * step);
							} else {
								true_frame = ptcl.frame;
								t = true_frame / 40;
							}
							right = w_vec;
							up = h_vec;
							{
								// Width stays 60 until t=0.6, then shrinks to 3 at t=1; at t=0.8
								// the scale is 1-0.95*0.25=0.7625, a width of 45.75.
								float scale_x;
								float n = t;
								if (n < 3.0f / 5.0f) {n *= 5.0f / 3.0f;
									scale_x = 1;
								} else {
									n = (n - 3.0f / 5.0f) / 2.0f * 5.0f;
									n *= n;
									scale_x = 1 + (-0.95f) * n;
								}
								size.x = 60 * scale_x;
							}
							size.y = 45;
							{
								// Alpha holds 0.7534247 until t=0.7, then eases out to 0; at
								// t=0.85, n=0.5 becomes 0.75, leaving about 0.188 before the plug
								// alpha is applied.
								float alpha;
								float n = t;
								if (n < 7.0f / 10.0f) {n *= 10.0f / 7.0f;
									n *= n;
									alpha = 0.7534247f;
								} else {
									n = (n - 7.0f / 10.0f) / 3.0f * 10.0f;
									n = - n * (n - 2);
									alpha = 0.7534247f + (-0.7534247f) * n;
								}
								color.a = real_color.a * alpha;
							}
							//Calc Ptcl Matrix
							if (trs_flg) {
								// With trs_flg set, the local offset is stretched by the plug
								// scale before rotation.
								pos.x = ptcl.pos.x * plug_scale.x;
								pos.y = ptcl.pos.y * plug_scale.y;
								pos.z = ptcl.pos.z * plug_scale.z;
							} else {
								pos = ptcl.pos;
							}
							// Rotates the offset and the quad's right and up axes by the plug
							// rotation.
							rot_mat.GetRotate(out pos,ref pos);
							this.Rot2Vec(ref right,ref up,ref rot_mat);
							// Adding and then subtracting plug_pos leaves pos relative to the plug
							// origin.
							pos.x = pos.x + plug_pos.x;
							pos.y = pos.y + plug_pos.y;
							pos.z = pos.z + plug_pos.z;
							pos.x = pos.x - plug_pos.x;
							pos.y = pos.y - plug_pos.y;
							pos.z = pos.z - plug_pos.z;
							// Quad width and height are also multiplied by the plug scale, to
							// match the scaled offsets.
							float width = size.x * plug_scale.x;
							float height = size.y * plug_scale.y;
							right.x = right.x * width;
							right.y = right.y * width;
							right.z = right.z * width;
							up.x = up.x * height;
							up.y = up.y * height;
							up.z = up.z * height;
							// Writes the four corners of this slot's quad from its center and
							// scaled axes.
							SetVtxPos(idx_vtx,ref pos,ref right,ref up);
							//Calc Ptcl Color
							if (update_color) {
								rymFXParticle2Base.SetVtxColor(colors,idx_vtx,ref color);
							} else {
								rymFXParticle2Base.SetVtxAlpha(colors,idx_vtx,ref color);
							}
							// Stops once every live particle counted at the start has been
							// visited.
							if (--use_count == 0) {
								break;
							}
						}
					}
				}
			}/*for (int i1 = 0,s1 = this.m_blocks.Length; i1 < s1; ++i1)*/
		}
		/// <summary>
		/// Hides the emitter during the first-run catch-up until E clears m_is_skip_calc_now.
		/// </summary>
		public override void Draw(Camera camera) {
			if (!m_looped && m_is_skip_calc_now) {
				return;
			}
			base.Draw(camera);
		}
	}

	/// <summary>
	/// Particle emitter for part 1; its pool, cadence, motion, size and alpha curves match part 0,
	/// and only the value passed to the base constructor differs.
	/// </summary>
	internal class EeL_btl_taiman_start_01p1 : rymFXParticle2Base {
		const int PTCL_MAX = 16;

		class Ptcl {
			public float frame = float.MaxValue;
			public Vector3 pos, init_pos, speed;
		}
		class Block {
			public int use_count, idx_top;
			public Ptcl[] ptcls = new Ptcl[PTCL_MAX];
			public Block(int idx) {
				idx_top = idx;
				for (int i = 0; i < PTCL_MAX; ++i) {
					ptcls[i] = new Ptcl();
				}
			}
		}
		Block[] m_blocks = new Block[1];

		public EeL_btl_taiman_start_01p1() : base(5) {/**/}

		public override void Init() {
			m_is_skip_calc_now = true;
			m_max_ptcl_num = 5;
			Vector2[] uvs = new Vector2[4]{
				new Vector2(-0f,1f),new Vector2(0f,-0f),
				new Vector2(1f,1f),new Vector2(1f,0f),
			};
			this.InitMesh(PTCL_MAX,new Color(1f,1f,1f,1f) * this.m_plug.real_color,uvs);
			//Set Blocks
			for (int i = 0; i < 1; ++i) {
				m_blocks[i] = new Block(i * 64);
			}
		}

		public override void Update(Camera camera,float elapsed_frame) {
			this.E(elapsed_frame,m_fx.GetCurFrame(),true);
			this.m_mesh.vertices = this.m_verts;
		}
		/// <summary>
		/// As for part 0, a first-frame update at frame 0.5 with elapsed 1 keeps s at -0.5 and maps
		/// e to 20, so the catch-up advances 20.5 frames.
		/// </summary>
		void E(float elapsed_frame,float cur_frame,bool enable_skip) {
			float frame = cur_frame - this.m_plug.start;
			bool is_enable = this.m_plug.IsEnable(cur_frame);
			if (enable_skip && !this.m_looped && is_enable && elapsed_frame > 0) {
				float s = frame - elapsed_frame;
				if (s >= 0) {
					if (s < 1) {
						s = 40 * (s / 1);
					} else {
						s = (s - 1) + (40);
					}
				}
				float e;
				if (frame < 1) {
					e = 40 * (frame / 1);
				} else {
					m_is_skip_calc_now = false;
					e = (frame - 1) + (40);
				}
				this.E(e - s,this.m_plug.start + e,false);
				return;
			}
			if (is_enable && this.CanEmit()) {
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0) {
					Vector3 emit_pos = m_plug.transform.position;
					// Emission runs every 8 frames; with m_emit_frame at 0 and elapsed 8 it emits
					// twice, at spans 8 and 0, leaving 8.
					for (; m_emit_frame <= 0; m_emit_frame += 8) {
						float true_frame = frame % m_plug.frame_num;
						float t = true_frame / m_plug.frame_num;
						float frame_span = (- m_emit_frame);
						if (frame_span <= 40) {
							Ptcl ptcl = null;
							int j = m_find_x, k = m_find_y;
							for (int l = PTCL_MAX; l > 0;) {
								Block block = this.m_blocks[k];
								for (; j < PTCL_MAX; ++j, --l) {
									if (block.ptcls[j].frame == float.MaxValue) {
										ptcl = block.ptcls[j];
										++block.use_count;
										++this.m_active_num;
										m_find_x = j + 1;
										m_find_y = k;
										l = 0;
										break;
									}
								}
								j = 0;
								if (++k >= 1) {
									k = 0;
								}
							}
							m_find_x = j;
							m_find_y = k;
							if (ptcl == null) {
								continue;
							}
							ptcl.frame = -frame_span;
							ptcl.init_pos = emit_pos;
							ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
							ptcl.speed.x = 1;
							ptcl.speed.y = 0;
							ptcl.speed.z = 0;
						}
					}/*for (; m_emit_frame <= 0; m_emit_frame += 8)*/
				}
			}
			this.P(elapsed_frame);
		}
		void P(float elapsed_frame) {
			Vector3 plug_pos,plug_scale;
			Vector3 pos, w, up, right;
			Quaternion plug_quat;
			rymMatrix3x3 rot_mat;
			bool trs_flg = this.GetTRS(out plug_pos,out plug_quat,out plug_scale,out rot_mat,out pos,out w,out up);
			bool frame_progress = elapsed_frame > 0;
			Color real_color = this.m_plug.real_color;
			Color color = new Color();
			m_update_color = true;
			color.r = real_color.r;
			color.g = real_color.g;
			color.b = real_color.b;
			bool update_color = m_plug.update_color || m_update_color;
			Vector3 w_vec = new Vector3(1,0,0);
			Vector3 h_vec = new Vector3(0,1,0);
			Vector3 size = new Vector3(1,1,1);
			Vector2[] uvs = this.m_uvs;
			Color[] colors = this.m_colors;
			//Update Ptcls
			for (int i1 = 0,s1 = this.m_blocks.Length; i1 < s1; ++i1) {
				Block block = this.m_blocks[i1];
				if (block == null) {
					break;
				}
				if (block.use_count > 0) {
					int use_count = block.use_count;
					for (int i2 = PTCL_MAX - 1; i2 >= 0; --i2) {
						Ptcl ptcl = block.ptcls[i2];
						if (ptcl.frame != float.MaxValue) {
							int idx_vtx = block.idx_top + (i2 << 2);
							//Process Life
							float true_frame,t,step;
							if (frame_progress) {
								{
									if (ptcl.frame >= 0) {
										step = elapsed_frame;
										ptcl.frame += step;
									} else {
										step = -ptcl.frame;
										ptcl.frame = step;
									}
								}
								// A particle emitted 17 frames ago and then advanced 24 frames
								// reaches 41 and is freed here.
								if (ptcl.frame > 40) {
									this.ClearVtx(idx_vtx);
									ptcl.frame = float.MaxValue;
									--block.use_count;
									--m_active_num;
									if (--use_count == 0) {
										break;
									}
									continue;
								}
								true_frame = ptcl.frame;/**/
								t = true_frame / 40;/**/
								{
									float speed;
									float n = t;
									if (n < 3.0f / 5.0f) {n *= 5.0f / 3.0f;
										speed = 15f;
									} else {
										n = (n - 3.0f / 5.0f) / 2.0f * 5.0f;
										n *= n;
										speed = 15f + (-14f) * n;
									}
									step = speed * step;
								}
								ptcl.pos.x += (ptcl.speed.x * step);
								ptcl.pos.y += (ptcl.speed.y * step);
								ptcl.pos.z += (ptcl.speed.z * step);
							} else {
								true_frame = ptcl.frame;
								t = true_frame / 40;
							}
							right = w_vec;
							up = h_vec;
							{
								float scale_x;
								float n = t;
								if (n < 3.0f / 5.0f) {n *= 5.0f / 3.0f;
									scale_x = 1;
								} else {
									n = (n - 3.0f / 5.0f) / 2.0f * 5.0f;
									n *= n;
									scale_x = 1 + (-0.95f) * n;
								}
								size.x = 60 * scale_x;
							}
							size.y = 45;
							{
								float alpha;
								float n = t;
								if (n < 7.0f / 10.0f) {n *= 10.0f / 7.0f;
									n *= n;
									alpha = 0.7534247f;
								} else {
									n = (n - 7.0f / 10.0f) / 3.0f * 10.0f;
									n = - n * (n - 2);
									alpha = 0.7534247f + (-0.7534247f) * n;
								}
								// Plug alpha scales the curve value, so a plug alpha of 0.5 at t
								// below 0.7 gives about 0.377.
								color.a = real_color.a * alpha;
							}
							//Calc Ptcl Matrix
							if (trs_flg) {
								pos.x = ptcl.pos.x * plug_scale.x;
								pos.y = ptcl.pos.y * plug_scale.y;
								pos.z = ptcl.pos.z * plug_scale.z;
							} else {
								pos = ptcl.pos;
							}
							rot_mat.GetRotate(out pos,ref pos);
							this.Rot2Vec(ref right,ref up,ref rot_mat);
							pos.x = pos.x + plug_pos.x;
							pos.y = pos.y + plug_pos.y;
							pos.z = pos.z + plug_pos.z;
							pos.x = pos.x - plug_pos.x;
							pos.y = pos.y - plug_pos.y;
							pos.z = pos.z - plug_pos.z;
							float width = size.x * plug_scale.x;
							float height = size.y * plug_scale.y;
							right.x = right.x * width;
							right.y = right.y * width;
							right.z = right.z * width;
							up.x = up.x * height;
							up.y = up.y * height;
							up.z = up.z * height;
							SetVtxPos(idx_vtx,ref pos,ref right,ref up);
							//Calc Ptcl Color
							if (update_color) {
								rymFXParticle2Base.SetVtxColor(colors,idx_vtx,ref color);
							} else {
								rymFXParticle2Base.SetVtxAlpha(colors,idx_vtx,ref color);
							}
							if (--use_count == 0) {
								break;
							}
						}
					}
				}
			}/*for (int i1 = 0,s1 = this.m_blocks.Length; i1 < s1; ++i1)*/
		}
		/// <summary>
		/// Same gating as part 0: nothing is drawn until the catch-up clears m_is_skip_calc_now or
		/// the effect has looped.
		/// </summary>
		public override void Draw(Camera camera) {
			if (!m_looped && m_is_skip_calc_now) {
				return;
			}
			base.Draw(camera);
		}
	}
}
