/*
 * Drives a particle effect in Unity: a script component loads packed effect data and builds
 * particle emitters by index, and each emitter keeps fixed blocks of 16 particle slots that it
 * fills at intervals and then animates into quads. Every Update runs emission first and then
 * p_UpdateSub, which ages each live particle, frees it once its frame passes its life, and writes
 * its vertex positions, UVs and colors. A slot whose frame is float.MaxValue is free. A new slot
 * holds a negative frame, which is its lateness in frames, until the next update. Finally the
 * vertex and UV arrays are copied back into the mesh.
 */
using UnityEngine;
using System;
using rhyme;

namespace eel
{
	class EeL_btl_crumble02_km03_a06p1 : rymFXParticle2Base
	{
		/// <summary>
		/// One particle slot. frame stays at float.MaxValue while the slot is free; otherwise it
		/// counts frames since emission and is compared with life to decide expiry.
		/// </summary>
		class Ptcl
		{
			public float frame = float.MaxValue;
			public Vector3 pos;
			public Vector3 init_pos;
			public float life;
			public Vector3 speed;
			public Quaternion rot;
			public float scale_x;
			public float scale_y;
			public uint unique;
			
			/// <summary>
			/// fv0 is a per-frame drift and fv1 a per-frame acceleration, both already rotated into
			/// the plug's orientation at emission.
			/// </summary>
			public Vector3 fv0, fv1;
		};

		/// <summary>
		/// A group of 16 slots. use_count is the number of live slots, which lets the update stop
		/// early; idx_top is the first vertex of the group's 16 quads.
		/// </summary>
		class Block
		{
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];
			
			public Block (int idx)
			{
				idx_top = idx;
				for (int i = 0; i < 16; i++) {
					ptcls[i] = new Ptcl();
				}
			}
		};

		/// <summary>
		/// Six blocks give 96 slots.
		/// </summary>
		Block[] m_blocks = new Block[6];

		public EeL_btl_crumble02_km03_a06p1 () : base (1)
		{
		}

		public override void Init ()
		{
			m_max_ptcl_num = 90;

			Vector2[] uvs = new Vector2[4] {
				new Vector2 (0, 0),
				new Vector2 (0, 0),
				new Vector2 (0, 0),
				new Vector2 (0, 0)
			};

			// The mesh holds 16 quads per block. The base color is the plug color scaled by
			// 0.502935 on every channel, alpha included.
			InitMesh (16 * 6, new Color (0.502935f, 0.502935f, 0.502935f, 1.0f) * m_plug.real_color, uvs);

			for (int i = 0; i < 6; i++) {
				// Each block owns 64 vertices, 4 per slot, so block 2 starts at vertex 128.
				m_blocks [i] = new Block (i * 64);
			}
		}

		public override void Update (Camera camera, float elapsed_frame)
		{
			p_Update (elapsed_frame, m_fx.GetCurFrame (), true);

			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		void p_Update (float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float disp_frame = cur_frame - m_plug.start;
			bool isEnable = m_plug.IsEnable (cur_frame);

			if (isEnable && CanEmit ()) {
				// m_emit_frame counts down by the elapsed frames. Once it reaches zero or below,
				// one batch is emitted for every 2-frame interval that has passed.
				m_emit_frame -= elapsed_frame;

				if (m_emit_frame <= 0.0f) {
					
					Vector3 plug_pos = m_plug.transform.position;
					Quaternion plug_rot = m_plug.transform.rotation;
					
					rymMatrix3x3 rot;
					rot = new rymMatrix3x3 ();
					rot.FromQuaternion (ref plug_rot);

					Vector3 scale = m_plug.transform.lossyScale;
					const float lambda = 1e-6f;
					// A lossy scale within 1e-6 of 1 on all three axes sets scale.x to
					// float.MaxValue as a flag, so the drift vectors below are left unscaled.
					if (Mathf.Abs (1.0f - scale.x) < lambda && Mathf.Abs (1.0f - scale.y) < lambda && Mathf.Abs (1.0f - scale.z) < lambda) {
						scale.x = float.MaxValue;
					}

					// Worked example: with m_emit_frame at 1 and elapsed 5, it becomes -4. Batches
					// follow with lateness 4, then 2, then 0, adding 2 after each, and the loop
					// stops at 2.
					while (m_emit_frame <= 0) {
						float f0 = disp_frame;
						float ratio = f0 / m_plug.frame_num;

						{
							// cur_emit_frame is how many frames late this batch is. A particle
							// whose life is shorter than that is skipped, because it would already
							// have expired.
							float cur_emit_frame = -m_emit_frame;

							int emit_num = 6;
							for (int i = 0; i < emit_num; i++) {
								float frame = 45 + m_rand.GetFloatSymmetry (15);
								if (cur_emit_frame > frame) {
									continue;
								}

								Ptcl ptcl = null;
								int l_find_tx = m_find_x;
								int l_find_ty = m_find_y;

								// The search starts at the saved cursor and checks at most all 96
								// slots, wrapping from the last block to the first. It takes the
								// first slot whose frame is float.MaxValue and raises both the
								// block count and the total count.
								int l_find_tn = m_blocks.Length * 16/*個*/;
								for (; l_find_tn > 0; ) {
									Block b = m_blocks [l_find_ty];
									for (; l_find_tx < 16; l_find_tx++) {
										if (b.ptcls [l_find_tx].frame == float.MaxValue) {
											ptcl = b.ptcls [l_find_tx];

											b.use_count++;
											m_active_num++;

											m_find_x = l_find_tx + 1;
											m_find_y = l_find_ty;

											l_find_tn = 0;
											break;
										}

										--l_find_tn;
									}

									l_find_tx = 0;

									if (++l_find_ty >= m_blocks.Length) {
										l_find_ty = 0;
									}
								}

								m_find_x = l_find_tx;
								m_find_y = l_find_ty;
								
								// When every slot is in use, this particle is dropped and the
								// remaining ones in the batch still try.
								if (ptcl == null) {
									continue;
								}
								
								ptcl.life = frame;
								// The lateness is stored as a negative frame. On its first update
								// p_UpdateSub turns it into a positive age, so late particles
								// start already advanced.
								ptcl.frame = -cur_emit_frame;
								ptcl.init_pos = plug_pos;

								// fv0 is the local offset (0, 0.04, -0.04) rotated by the plug
								// rotation, and fv1 is (0, -0.002, 0) rotated the same way. Both
								// are multiplied per axis by the lossy scale unless the flag above
								// is set.
								rot.GetRotate (out ptcl.fv0, 0.0f, (+4.0f / 100.0f), (-4.0f / 100.0f));
								if (scale.x != float.MaxValue) {
									ptcl.fv0.x *= scale.x;
									ptcl.fv0.y *= scale.y;
									ptcl.fv0.z *= scale.z;
								}

								rot.GetRotate (out ptcl.fv1, 0.0f, (-0.2f / 100.0f), 0.0f);
								if (scale.x != float.MaxValue) {
									ptcl.fv1.x *= scale.x;
									ptcl.fv1.y *= scale.y;
									ptcl.fv1.z *= scale.z;
								}

								// The start offset is local to the plug and flat in z. It is later
								// scaled by the lossy scale and rotated into world space.
								ptcl.pos.x = m_rand.GetFloatSymmetry (1.0f);
								ptcl.pos.y = m_rand.GetFloatSymmetry (0.25f);
								ptcl.pos.z = 0.0f;

								float degree = m_rand.GetFloatSymmetry (360 * rymUtil.DEG_2_RAD);
								rymUtil.QuaternionZXY (out ptcl.rot, degree, 0.0f, 0.0f);

								// The speed direction is the normalized start offset, then turned
								// by a random angle of up to 30 degrees about each axis. A zero
								// offset normalizes to a zero vector, which leaves that particle
								// without outward motion.
								ptcl.speed = ptcl.pos;
								ptcl.speed.Normalize ();
								rymUtil.RotateZXY (ref ptcl.speed
								                   , m_rand.GetFloatSymmetry (30 * rymUtil.DEG_2_RAD)
								                   , m_rand.GetFloatSymmetry (30 * rymUtil.DEG_2_RAD)
								                   , m_rand.GetFloatSymmetry (30 * rymUtil.DEG_2_RAD));
								
								
								// Width and height are drawn independently around 0.2, so quads
								// are not square.
								float ss = 0.2f + m_rand.GetFloatSymmetry (0.125f);
								float st = 0.2f + m_rand.GetFloatSymmetry (0.125f);
								ptcl.scale_x = ss;
								ptcl.scale_y = st;

								// Bits 16 and 17 of this random value later choose whether U and V
								// are mirrored.
								ptcl.unique = m_rand.GetUIntMax ();
							}
						}

						// Emission interval is a fixed 2 frames.
						m_emit_frame += 2.0f;
					}
				}
			}

			// Runs on every call, even when emission is disabled, so live particles keep aging and
			// expiring after the plug stops.
			p_UpdateSub (elapsed_frame);
		}

		void p_UpdateSub (float elapsed_frame)
		{
			Vector3 plug_pos, plug_lossyScale;
			Quaternion plug_rot;
			rymMatrix3x3 plug_rot_mat;
			
			Vector3 aff_scale;
			Vector3 v0, v1;
			bool isScale = GetTRS (out plug_pos
				, out plug_rot
				, out plug_lossyScale
				, out plug_rot_mat
				, out aff_scale
				, out v0
				, out v1);
			
			// A zero elapsed time redraws particles at their stored age without advancing or
			// expiring them.
			bool is_proc = elapsed_frame > 0.0f;

			Vector2 st_uv_offset = new Vector2 (0.0f, 0.0f);
			Vector2 st_uv_scale = new Vector2 (1.0f, 1.0f);
			Vector2 uv_offset, uv_scale;
			
			// The color is rebuilt every call, but it is written to the vertices only when the
			// plug or this emitter asks for a color update.
			Color color = new Color (m_plug.real_color.r * (0.502935f), m_plug.real_color.g * (0.502935f), m_plug.real_color.b * (0.502935f), m_plug.real_color.a);
			bool update_color = m_plug.update_color || m_update_color;
			
			Quaternion vec_q = new Quaternion ();
			Vector3 vec_scale = new Vector3 (1f, 1f, 1f);
			
			Vector2[] uvs = m_uvs;
			Color[] colors = m_colors;
			
			foreach (Block block in m_blocks) {
				if (block == null) {
					break;
				}

				if (block.use_count <= 0) {
					continue;
				}

				int use_count = block.use_count;
				// Slots are visited from 15 down to 0. The local use_count falls by one for each
				// live slot seen, and the loop breaks once every live slot in the block has been
				// handled.
				for (int j = 15; j >= 0; j--) {
					Ptcl ptcl = block.ptcls [j];
					if (ptcl.frame == float.MaxValue) {
						continue;
					}

					// Quad vertex index: block 2, slot 5 gives 128 + 5*4 = 148.
					int idx = block.idx_top + (j << 2);
					
					float ratio, f0, f2;
					if (is_proc) {
						// A non-negative frame just gains the elapsed time. A negative one is a
						// fresh particle, so its age becomes its lateness instead, e.g. -4 becomes
						// 4.
						if (ptcl.frame >= 0.0f) {
							f0 = elapsed_frame;
							ptcl.frame += f0;
						} else {
							f0 = -ptcl.frame;
							ptcl.frame = f0;
						}

						// An expired particle has its quad cleared and its slot marked free, and
						// both live counts drop.
						if (ptcl.frame > ptcl.life) {
							ClearVtx (idx);
							ptcl.frame = float.MaxValue;
							block.use_count--;
							m_active_num--;

							if (--use_count == 0) {
								break;
							}

							continue;
						}

						f2 = ptcl.frame;
						ratio = f2 / ptcl.life;
						
						// Outward movement is speed times 0.04 per frame of age added this update.
						f0 *= 0.04f;
						ptcl.pos.x += ptcl.speed.x * f0;
						ptcl.pos.y += ptcl.speed.y * f0;
						ptcl.pos.z += ptcl.speed.z * f0;
					} else {
						f2 = ptcl.frame;
						ratio = f2 / ptcl.life;
					}
					
					vec_q = ptcl.rot;

					float scaleX, scaleY;
					float a = ratio;
					a *= a;
					// Size shrinks with the square of life ratio: 1 - 0.8*r², so 0.8 at half life
					// and 0.2 at death.
					scaleX = 1.0f + (-0.8f * a);
					scaleY = 1.0f + (-0.8f * a);
					vec_scale.x = ptcl.scale_x * scaleX;
					vec_scale.y = ptcl.scale_y * scaleY;
					
					// With the bit clear, the start and end values are swapped to (1, 0),
					// mirroring the quad's texture along that axis.
					if ((ptcl.unique & (1 << 16)) == 0) {
						uv_offset.x = st_uv_scale.x;
						uv_scale.x = st_uv_offset.x;
					} else {
						uv_offset.x = st_uv_offset.x;
						uv_scale.x = st_uv_scale.x;
					}
					if ((ptcl.unique & (1 << 17)) == 0) {
						uv_offset.y = st_uv_scale.y;
						uv_scale.y = st_uv_offset.y;
					} else {
						uv_offset.y = st_uv_offset.y;
						uv_scale.y = st_uv_scale.y;
					}
					
					Vector3 pos;
					// When GetTRS reports scaling, the local offset is scaled per axis before it
					// is rotated by the plug rotation and moved to the plug position.
					if (isScale) {
						pos.x = ptcl.pos.x * plug_lossyScale.x;
						pos.y = ptcl.pos.y * plug_lossyScale.y;
						pos.z = ptcl.pos.z * plug_lossyScale.z;
					} else {
						pos = ptcl.pos;
					}
					plug_rot_mat.GetRotate (out pos, ref pos);
					pos.x += plug_pos.x;
					pos.y += plug_pos.y;
					pos.z += plug_pos.z;
					
					float f4 = ptcl.frame;
					// Drift grows linearly with age. The fv1 term uses the triangular number
					// f(f+1)/2, the sum of a constant per-frame velocity increase; at age 4 that
					// is 10 times fv1.
					pos.x += f4 * ptcl.fv0.x;
					pos.y += f4 * ptcl.fv0.y;
					pos.z += f4 * ptcl.fv0.z;
					
					float f5 = ptcl.frame;
					float f6 = f5 * 0.5f * (f5 + 1.0f);
					pos.x += f6 * ptcl.fv1.x;
					pos.y += f6 * ptcl.fv1.y;
					pos.z += f6 * ptcl.fv1.z;
					
					// v0 and v1 come from the particle's own roll. They are scaled by the particle
					// width and height times the plug's lossy scale, which makes the quad's two
					// edge vectors.
					Rot2VecBB (out v0, out v1, ref vec_q);
					
					// The plug position is taken back out, so the position handed to SetVtxPos is
					// relative to the plug.
					pos.x -= plug_pos.x;
					pos.y -= plug_pos.y;
					pos.z -= plug_pos.z;
					float w0 = vec_scale.x * plug_lossyScale.x;
					float w1 = vec_scale.y * plug_lossyScale.y;
					v0.x *= w0;
					v0.y *= w0;
					v0.z *= w0;
					v1.x *= w1;
					v1.y *= w1;
					v1.z *= w1;
					
					SetVtxPos (idx, ref pos, ref v0, ref v1);
					
					SetVtxUV (uvs, idx, ref uv_offset, ref uv_scale);
					
					if (update_color) {
						SetVtxColor (colors, idx, ref color);
					}
					
					if (--use_count == 0) {
						break;
					}
				}
			}
		}
	};


	[AddComponentMenu ("EeL/EeL_btl_crumble02_km04_a02")]
	public class EeL_btl_crumble02_km04_a02 : rymFXScript
	{
		/// <summary>
		/// Packed effect data handed to _init. Its contents are not decoded here.
		/// </summary>
		const string pkt_data = "BgMAAwADMQADMgADAAMxAAIzAAIxAAIzAAIxAAIxAAIzAAdlZl9lbGVjX2EAB2VmX3Ntb2tlX2EAB2VmX2ZsYXJlX2IAgQdlZl9waWVjZWFubV9iAIJ4AAAAPAAAAHgAAAABAAAAAACAQAAAgD/NzCxAAAAAQA4AAAD/////AAAAAAAAAQAQJwMAAAAAAAAAgD8AAAAAAAAAAPgqAgBcKwAAAACAQJqZmT/NzCxAZisAAAAAAADbD8k/AAAAABAnAAAAAAAAAAAAPgAAAAAAAAAA4C4BAKgvAAAAAAAAFk4AABAnAAAAAAA/AACAPwAAAAAAAAAA4C4BAKgvAQABAAAAsi8AAAQAAAAAAAAA2A/JP5YKBj8AAAAAzczMPQAAAACoLwIAAAAAABZOAAAQJwAAAAAAAAAAAD4AAAAAAAAAAOAuAwCoLwMAAAAAAKgvBAAAAAAAqC8FAAAAAAAWTgAAFk4AALBPAAAwdQAA";

		protected override void IS ()
		{
			_init (pkt_data);
		}

		/// <summary>
		/// Maps emitter indices 0 to 5 to their emitter classes, and only index 1 receives the
		/// object array. Any other index returns null.
		/// </summary>
		protected override rymFXObject O (int i, object[] o)
		{
			switch (i) {
				case 0:
					return new EeL_btl_crumble02_km04_a02p0 ();
				case 1:
					return new EeL_btl_crumble02_km04_a02p1 (o);
				case 2:
					return new EeL_btl_crumble02_km04_a02p2 ();
				case 3:
					return new EeL_btl_crumble02_km04_a02p3 ();
				case 4:
					return new EeL_btl_crumble02_km04_a02p4 ();
				case 5:
					return new EeL_btl_crumble02_km04_a02p5 ();
				default:
					return null;
			}
		}
		
		public override UInt32 GetStamp ()
		{
			return 2014071712;
		}

		public override string GetName ()
		{
			return "EeL_btl_crumble02_km04_a02";
		}
	}

	/// <summary>
	/// A smaller emitter with one block of 16 slots. Its particles stay at their spawn offset,
	/// change size along per-particle curves, fade their red and green, and step through four cells
	/// of a 2x2 texture sheet.
	/// </summary>
	class EeL_btl_crumble02_km04_a02p0 : rymFXParticle2Base
	{
		class Ptcl
		{
			public float frame = float.MaxValue;
			public Vector3 pos;
			public Vector3 init_pos;
			public float life;
			public Quaternion rot;
			public float scale_x;
			public float scale_y;
			public uint unique;


			public float w0, w1, w2, w3, w4, w5;
		};

		class Block
		{
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];

			public Block (int idx)
			{
				idx_top = idx;
				for (int i = 0; i < 16; i++) {
					ptcls[i] = new Ptcl();
				}
			}
		};

		Block[] m_blocks = new Block[1];

		public EeL_btl_crumble02_km04_a02p0 () : base (0)
		{
		}

		static Vector2[] ms_uvs = new Vector2[4] {
			new Vector2 (0, 0.5f),
			new Vector2 (0.5f, 0.5f),
			new Vector2 (0, 0),
			new Vector2 (0.5f, 0)
		};

		public override void Init ()
		{
			// Vertices in a 2x2 texture sheet with 0.5-sized cells: entry k holds the corner of
			// the cell shown during the k-th quarter of a particle's life.
			m_max_ptcl_num = 4;

			Vector2[] uvs = new Vector2[4] {
				new Vector2 (0, 0),
				new Vector2 (0, 0),
				new Vector2 (0, 0),
				new Vector2 (0, 0)
			};

			InitMesh (16 * 1, new Color (1.0f, 1.0f, 1.0f, 1.0f) * m_plug.real_color, uvs);

			for (int i = 0; i < 1; i++) {
				m_blocks [i] = new Block (i * 64);
			}
		}
		
		
		public override void Update (Camera camera, float elapsed_frame)
		{
			p_Update (elapsed_frame, m_fx.GetCurFrame (), true);

			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		
		void p_Update (float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float disp_frame = cur_frame - m_plug.start;
			bool isEnable = m_plug.IsEnable (cur_frame);

			if (isEnable && CanEmit ()) {
				m_emit_frame -= elapsed_frame;

				if (m_emit_frame <= 0.0f) {

					Vector3 plug_pos = m_plug.transform.position;

					while (m_emit_frame <= 0.0f) {
						float f0 = disp_frame;
						float ratio = f0 / m_plug.frame_num;

						{
							// Each burst picks a count near 8 (frame plus 0.1, truncated). Each
							// particle then gets its own life around 12 and the same lateness
							// check as above.
							float frame = 8.0f + m_rand.GetFloatSymmetry(4.0f);
							int emit_num = (int)(frame + 0.1f);
							if (emit_num > 0)
							{
								float cur_emit_frame = -m_emit_frame;

								for (int i = emit_num; i > 0; i--)
								{
									frame = 12.0f + m_rand.GetFloatSymmetry(8.0f);
									if (cur_emit_frame > frame) {
										continue;
									}

									Ptcl ptcl = null;
									int l_find_tx = m_find_x;
									int l_find_ty = m_find_y;

									int l_find_tn = m_blocks.Length * 16/*個*/;
									for (; l_find_tn > 0; ) {
										Block b = m_blocks [l_find_ty];
										for (; l_find_tx < 16; l_find_tx++) {
											if (b.ptcls [l_find_tx].frame == float.MaxValue) {
												ptcl = b.ptcls [l_find_tx];

												b.use_count++;
												m_active_num++;

												m_find_x = l_find_tx + 1;
												m_find_y = l_find_ty;

												l_find_tn = 0;
												break;
											}

											--l_find_tn;
										}

										l_find_tx = 0;

										if (++l_find_ty >= m_blocks.Length) {
											l_find_ty = 0;
										}
									}

									m_find_x = l_find_tx;
									m_find_y = l_find_ty;
									
									if (ptcl == null) {
										continue;
									}
									
									ptcl.life = frame;
									ptcl.frame = -cur_emit_frame;
									ptcl.init_pos = plug_pos;
									
									ptcl.pos.x = m_rand.GetFloatSymmetry(0.8f);
									ptcl.pos.y = m_rand.GetFloatSymmetry(0.8f);
									ptcl.pos.z = 0.0f;
									
									float degree = m_rand.GetFloatSymmetry(360 * rymUtil.DEG_2_RAD);
									rymUtil.QuaternionZXY (out ptcl.rot, degree, 0.0f, 0.0f);
									
									float ss = 0.375f + m_rand.GetFloatSymmetry(0.125f);
									float st = 0.375f + m_rand.GetFloatSymmetry(0.125f);
									ptcl.scale_x = ss;
									ptcl.scale_y = st;
									
									ptcl.unique = m_rand.GetUIntMax ();

									// The six w values are start and end pairs for width, height
									// and a third curve. Width and height grow from 1 toward about
									// 1.2 by a shared random amount.
									float randomize = m_rand.GetFloatSymmetry(0.2f);
									ptcl.w0 = 1.0f;
									ptcl.w1 = 1.2f + randomize;
									ptcl.w2 = 1.0f;
									ptcl.w3 = 1.2f + randomize;
									ptcl.w4 = 1.0f;
									ptcl.w5 = 1.0f + randomize;
								}
							}
						}

						// The interval between bursts is random around 30 frames and is clamped to
						// at least 1, so the while loop always advances.
						float emit_interval = 30.0f + m_rand.GetFloatSymmetry(20.0f);
						m_emit_frame += (emit_interval < 1) ? 1 : emit_interval;
					}
				}
			}

			p_UpdateSub (elapsed_frame);
		}
		
		void p_UpdateSub (float elapsed_frame)
		{
			Vector3 plug_pos, plug_lossyScale;
			Quaternion plug_rot;
			rymMatrix3x3 plug_rot_mat;
			
			Vector3 aff_scale;
			Vector3 v0, v1;
			bool isScale = GetTRS (out plug_pos
				, out plug_rot
				, out plug_lossyScale
				, out plug_rot_mat
				, out aff_scale
				, out v0
				, out v1);
			
			bool is_proc = elapsed_frame > 0.0f;

			Vector2 st_uv_offset = new Vector2 (0.0f, 0.0f);
			Vector2 st_uv_scale = new Vector2 (1.0f, 1.0f);
			Vector2 uv_offset, uv_scale;
			Color real_color = m_plug.real_color;
			
			Color color = new Color ();
			// Colors are forced on every frame here, because red and green change with age. Blue
			// and alpha are copied straight from the plug color.
			m_update_color = true;
			color.b = real_color.b;
			color.a = real_color.a;
			
			Quaternion vec_q = new Quaternion ();
			Vector3 vec_scale = new Vector3 (1f, 1f, 1f);
			
			Vector2[] uvs = m_uvs;
			Color[] colors = m_colors;
			
			foreach (Block block in m_blocks) {
				if (block == null) {
					break;
				}
				
				if (block.use_count <= 0) {
					continue;
				}
				
				int use_count = block.use_count;
				for (int j = 15; j >= 0; j--) {
					Ptcl ptcl = block.ptcls [j];
					if (ptcl.frame == float.MaxValue) {
						continue;
					}
					
					int idx = block.idx_top + (j << 2);
					
					float ratio, f0, f2;
					if (is_proc) {
						if (ptcl.frame >= 0.0f) {
							f0 = elapsed_frame;
							ptcl.frame += f0;
						} else {
							f0 = -ptcl.frame;
							ptcl.frame = f0;
						}
						
						if (ptcl.frame > ptcl.life) {
							ClearVtx (idx);
							ptcl.frame = float.MaxValue;
							block.use_count--;
							m_active_num--;
							
							if (--use_count == 0) {
								break;
							}
							
							continue;
						}
						
						f2 = ptcl.frame;
						ratio = f2 / ptcl.life;
					} else {
						f2 = ptcl.frame;
						ratio = f2 / ptcl.life;
					}
					
					vec_q = ptcl.rot;
					
					float scaleX, scaleY, ratioR, ratioG;
					float a = ratio;
					a *= a;

					float w0 = ptcl.w0;
					float w1 = ptcl.w1;

					// Each curve moves from its start value to its end value by the squared life
					// ratio: at r = 0.5 width is w0 + 0.25*(w1 - w0).
					scaleX = w0 + ((w1 - w0) * a);
					
					float w2 = ptcl.w2;
					float w3 = ptcl.w3;

					scaleY = w2 + ((w3 - w2) * a);
					
					float w4 = ptcl.w4;
					float w5 = ptcl.w5;

					float otherScale = w4 + ((w5 - w4) * a);
					
					vec_scale.x = ptcl.scale_x * scaleX;
					vec_scale.y = ptcl.scale_y * scaleY;

					a = ratio;
					a *= a;
					
					float retDist, retScale;
					// Red and green are both multiplied by 1 - r². A particle at half life keeps
					// 75% of the plug's red and green.
					retDist = 1.0f - a;
					retScale = 1.0f - (a * 1.0f);
					
					ratioR = (retDist);
					ratioG = (retScale);

					color.r = real_color.r * ratioR;
					color.g = real_color.g * ratioG;
					
					if ((ptcl.unique & (1 << 16)) == 0) {
						uv_offset.x = st_uv_scale.x;
						uv_scale.x = st_uv_offset.x;
					} else {
						uv_offset.x = st_uv_offset.x;
						uv_scale.x = st_uv_scale.x;
					}
					if ((ptcl.unique & (1 << 17)) == 0) {
						uv_offset.y = st_uv_scale.y;
						uv_scale.y = st_uv_offset.y;
					} else {
						uv_offset.y = st_uv_offset.y;
						uv_scale.y = st_uv_scale.y;
					}
					
					// The life ratio picks one of four sheet cells. Multiplying by 3.999 rather
					// than 4 maps a ratio of exactly 1 to cell 3; for example, r = 0.6 gives
					// 2.399, which selects cell 2.
					uint uvIndex = (uint)(3.999f * ratio);

					// The cell's corner is added to the base values, and the other end is set 0.5
					// beyond it. In the mirrored case the pair is reversed within the same cell:
					// for cell x = 0.5, unmirrored gives (0.5, 1.0) and mirrored gives (1.0, 0.5).
					if ((ptcl.unique & (1 << 16)) == 0) {
						uv_offset.x -= 1.0f - ms_uvs[uvIndex].x - 0.5f;
						uv_scale.x = uv_offset.x - 0.5f;
					} else {
						uv_offset.x += ms_uvs[uvIndex].x;
						uv_scale.x = uv_offset.x + 0.5f;
					}
					if ((ptcl.unique & (1 << 17)) == 0) {
						uv_offset.y -= 1.0f - ms_uvs[uvIndex].y - 0.5f;
						uv_scale.y = uv_offset.y - 0.5f;
					} else {
						uv_offset.y += ms_uvs[uvIndex].y;
						uv_scale.y = uv_offset.y + 0.5f;
					}
					
					Vector3 pos;
					if (isScale) {
						pos.x = ptcl.pos.x * plug_lossyScale.x;
						pos.y = ptcl.pos.y * plug_lossyScale.y;
						pos.z = ptcl.pos.z * plug_lossyScale.z;
					} else {
						pos = ptcl.pos;
					}
					plug_rot_mat.GetRotate (out pos, ref pos);
					pos.x += plug_pos.x;
					pos.y += plug_pos.y;
					pos.z += plug_pos.z;
					
					Rot2VecBB (out v0, out v1, ref vec_q);
					
					pos.x -= plug_pos.x;
					pos.y -= plug_pos.y;
					pos.z -= plug_pos.z;

					w0 = vec_scale.x * plug_lossyScale.x;
					w1 = vec_scale.y * plug_lossyScale.y;
					v0.x *= w0;
					v0.y *= w0;
					v0.z *= w0;
					v1.x *= w1;
					v1.y *= w1;
					v1.z *= w1;
					
					SetVtxPos (idx, ref pos, ref v0, ref v1);
					
					SetVtxUV (uvs, idx, ref uv_offset, ref uv_scale);

					SetVtxColor (colors, idx, ref color);
					
					if (--use_count == 0) {
						break;
					}
				}
			}
		}
	};

}//namespace eel
