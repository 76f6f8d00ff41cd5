/*
 * Animates one layer of camera-facing particle quads. Update reads the effect's current frame and
 * calls UpdatePtcl. UpdatePtcl claims slots from a 16-slot pool on an 8-frame emit clock and gives
 * each new particle a size and a random value. UpdateVertices then ages every live particle, frees
 * any older than 12 frames, and writes each survivor's quad, UVs and color into the shared arrays.
 * Finally Update hands the vertices and UVs to the mesh. A slot is free while its frame equals
 * float.MaxValue, and use_count and m_active_num change together on every claim and release.
 */
using rhyme;

namespace eel
{
	internal class EeL_btl_hit_atkdown_01p4 : rymFXParticle2Base
	{

		class Ptcl
		{
			public float frame = float.MaxValue;

			public UnityEngine.Vector3 pos;

			public UnityEngine.Vector3 init_pos;

			public float scale_x;

			public float scale_y;

			public uint unique;

		}

		/// <summary>
		/// Slot j of a block owns the four vertices starting at idx_top + j * 4.
		/// </summary>
		class Block
		{
			public int use_count;

			public int idx_top;

			public Ptcl[] ptcls = new Ptcl[16];

			public Block(	int idx)
			{
				this.idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new Ptcl();
				}
			}

		}


		private Block[] m_blocks = new Block[1];

		public EeL_btl_hit_atkdown_01p4() : base(4 )
		{
		}

		public override void Init()
		{
			this.m_max_ptcl_num = 1u;
			UnityEngine.Vector2[] uvs = new UnityEngine.Vector2[4];
			for (int i = 0; i < 4; i++)
			{
				uvs[i] = new UnityEngine.Vector2(0f, 0f);
			}
			// UVs start at zero because UpdateVertices rewrites each live quad's UVs every frame
			// from its mirror bits.
			base.InitMesh(16, new UnityEngine.Color(1f, 1f, 1f, 1f) * this.m_plug.real_color, uvs);
			for (int idx = 0; idx < 1; idx++)
			{
				this.m_blocks[idx] = new Block(idx * 64);
			}
		}

		public override void Update(UnityEngine.Camera camera, float elapsed_frame)
		{
			float cur_frame = this.m_fx.GetCurFrame();
			this.UpdatePtcl(elapsed_frame, cur_frame, true);
			this.m_mesh.vertices = this.m_verts;
			this.m_mesh.uv = this.m_uvs;
		}

		private void UpdatePtcl(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float local_frame = cur_frame - this.m_plug.start;
			bool enable = this.m_plug.IsEnable(cur_frame);
			if (enable && base.CanEmit())
			{
				this.m_emit_frame -= elapsed_frame;
				if (this.m_emit_frame <= 0f)
				{
					UnityEngine.Vector3 position = this.m_plug.transform.position;
					// One particle is emitted per 8 frames of deficit, so a long frame catches up.
					// Example: m_emit_frame 2 minus elapsed 20 gives -18. Past 18 is over 12 and
					// is skipped, past 10 and past 2 both spawn, and the loop stops at 6.
					for (; this.m_emit_frame <= 0f; this.m_emit_frame += 8f)
					{
						float emit_local = local_frame;
						float rate = emit_local / this.m_plug.frame_num;
						float past = -this.m_emit_frame;
						if (past <= 12f)
						{
							Ptcl ptcl = null;
							int i = this.m_find_x;
							int j = this.m_find_y;
							int rest = 16;
							// Covers all 16 slots once, from the saved cursor wrapping back to
							// slot 0. If no slot is free, ptcl stays null and this emission is
							// dropped.
							while (rest > 0)
							{
								Block block = this.m_blocks[j];
								while (i < 16)
								{
									if (block.ptcls[i].frame == float.MaxValue)
									{
										ptcl = block.ptcls[i];
										block.use_count++;
										this.m_active_num++;
										this.m_find_x = i + 1;
										this.m_find_y = j;
										rest = 0;
										break;
									}
									i++;
									rest--;
								}
								i = 0;
								j++;
								if (j >= 1)
								{
									j = 0;
								}
							}
							this.m_find_x = i;
							this.m_find_y = j;
							if (ptcl == null)
							{
								continue;
							}
							// UpdateVertices flips this negated catch-up age back to positive, so
							// the particle starts already aged by the frames it missed.
							ptcl.frame = -past;
							ptcl.init_pos = position;
							ptcl.pos.x = (ptcl.pos.y = ptcl.pos.z = 0f);
							float scale_x;
							float scale_y;
							float t = rate;
							// Size follows the layer's progress, rate = local frame / frame_num.
							// Over the first fifth it shrinks from 4 toward 1.25 (rate 0.1 gives t
							// 0.5 and a size of 2.625), then holds at 1.25. One shared random
							// offset keeps the quad square.
							if (t < 0.2f)
							{
								t *= 5f;
								float rnd = this.m_rand.GetFloatSymmetry(0.5f);
								scale_x = 4f + -2.75f * t + rnd;
								scale_y = 4f + -2.75f * t + rnd;
							}
							else
							{
								t = (t - 0.2f) * 1.25f;
								float rnd = this.m_rand.GetFloatSymmetry(0.5f);
								scale_x = 1.25f + rnd;
								scale_y = 1.25f + rnd;
							}
							ptcl.scale_x = scale_x;
							ptcl.scale_y = scale_y;
							// Bits 16 and 17 of this value later decide whether the quad's U and V
							// are mirrored.
							ptcl.unique = this.m_rand.GetUIntMax();
						}
					}
				}
			}
			this.UpdateVertices(elapsed_frame);
		}

		private void UpdateVertices(float elapsed_frame)
		{
			UnityEngine.Vector3 plug_pos;

			UnityEngine.Quaternion plug_rot;

			rymMatrix3x3 rot_mtx;
			UnityEngine.Vector3 vScale;
			UnityEngine.Vector3 pos;
			UnityEngine.Vector3 vec_x;
			UnityEngine.Vector3 vec_y;
			bool has_scale = base.GetTRS(out plug_pos, out plug_rot, out vScale, out rot_mtx, out pos, out vec_x, out vec_y);
			bool advance = elapsed_frame > 0f;
			UnityEngine.Vector2 uv_min = new UnityEngine.Vector2(0f, 0f);
			UnityEngine.Vector2 uv_max = new UnityEngine.Vector2(1f, 1f);
			UnityEngine.Vector2 uv0;
			uv0 = new UnityEngine.Vector2();
			UnityEngine.Vector2 uv1;
			uv1 = new UnityEngine.Vector2();
			UnityEngine.Color real_color = this.m_plug.real_color;
			UnityEngine.Color color;
			color = new UnityEngine.Color();
			this.m_update_color = true;
			color.a = real_color.a;
			UnityEngine.Vector3 axis_x;
			UnityEngine.Vector3 axis_y;
			// Multiplying by the identity quaternion leaves the camera rotation unchanged, so the
			// axes face the camera.
			UnityEngine.Quaternion bb_rot = rhyme.rymFXObject._cam_rot * new UnityEngine.Quaternion(0f, 0f, 0f, 1f);
			base.Rot2Vec(out axis_x, out axis_y, ref bb_rot);
			UnityEngine.Vector3 size = new UnityEngine.Vector3(1f, 1f, 1f);
			UnityEngine.Vector2[] uvs = this.m_uvs;
			UnityEngine.Color[] colors = this.m_colors;
			foreach (Block block in this.m_blocks)
			{
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int remain = block.use_count;
					// Runs from the top slot down and stops once remain, the number of live slots
					// left to visit, reaches zero.
					for (int j = 15; j >= 0; j--)
					{
						Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != float.MaxValue)
						{
							int idx = block.idx_top + j * 4;
							float t;
							float life;
							// With zero or negative elapsed time, ages stay as they are and
							// nothing expires; quads are rebuilt at their current age.
							if (advance)
							{
								if (ptcl.frame >= 0f)
								{
									t = elapsed_frame;
									ptcl.frame = ptcl.frame + t;
								}
								else
								{
									// A fresh spawn takes its catch-up age in place of this
									// update's elapsed time.
									t = -ptcl.frame;
									ptcl.frame = t;
								}
								// After 12 frames the quad is cleared and the slot returns to the
								// free sentinel. Survivors get t = age / 12.
								if (ptcl.frame > 12f)
								{
									this.ClearVtx(idx);
									ptcl.frame = float.MaxValue;
									block.use_count--;
									this.m_active_num--;
									if (--remain == 0)
									{
										break;
									}
									continue;
								}
								else
								{
									life = ptcl.frame;
									t = life * 0.08333333f;
								}
							}
							else
							{
								life = ptcl.frame;
								t = life * 0.08333333f;
							}
							vec_x = axis_x;
							vec_y = axis_y;
							size.x = ptcl.scale_x;
							size.y = ptcl.scale_y;
							float red;
							float green;
							float blue;
							float key = t;
							// Age ramp: from black up to (1, 0.503, 0.503) by t 0.2, to (0.252, 0,
							// 0.503) by t 0.5, then down to black. For example, t 0.35 gives key
							// 0.5 and red 0.626, green 0.251, blue 0.503, each then scaled by the
							// plug color.
							if (key < 0.2f)
							{
								key *= 5f;
								red = key;
								green = 0.5029354f * key;
								blue = 0.5029354f * key;
							}
							else if (key < 0.5f)
							{
								key = (key - 0.2f) * 3.333333f;
								red = 1f + -0.7475542f * key;
								green = 0.5029354f + -0.5029354f * key;
								blue = 0.5029354f;
							}
							else
							{
								key = (key - 0.5f) * 2f;
								red = 0.2524459f + -0.2524459f * key;
								green = 0f;
								blue = 0.5029354f + -0.5029354f * key;
							}
							color.r = real_color.r * red;
							color.g = real_color.g * green;
							color.b = real_color.b * blue;
							// A clear bit puts the high coordinate first, which flips the texture
							// on that axis.
							if ((ptcl.unique & 65536u) == 0u)
							{
								uv0.x = uv_max.x;
								uv1.x = uv_min.x;
							}
							else
							{
								uv0.x = uv_min.x;
								uv1.x = uv_max.x;
							}
							if ((ptcl.unique & 131072u) == 0u)
							{
								uv0.y = uv_max.y;
								uv1.y = uv_min.y;
							}
							else
							{
								uv0.y = uv_min.y;
								uv1.y = uv_max.y;
							}
							if (has_scale)
							{
								pos.x = ptcl.pos.x * vScale.x;
								pos.y = ptcl.pos.y * vScale.y;
								pos.z = ptcl.pos.z * vScale.z;
							}
							else
							{
								pos = ptcl.pos;
							}
							rot_mtx.GetRotate(out pos, ref pos);
							pos.x = pos.x + plug_pos.x;
							pos.y = pos.y + plug_pos.y;
							pos.z = pos.z + plug_pos.z;
							pos.x = pos.x - plug_pos.x;
							pos.y = pos.y - plug_pos.y;
							pos.z = pos.z - plug_pos.z;
							// vec_x and vec_y were reset from the camera axes for this particle,
							// so scaling them in place does not compound. Width and height use
							// vScale whether or not has_scale is set.
							float width = size.x * vScale.x;
							float height = size.y * vScale.y;
							vec_x.x = vec_x.x * width;
							vec_x.y = vec_x.y * width;
							vec_x.z = vec_x.z * width;
							vec_y.x = vec_y.x * height;
							vec_y.y = vec_y.y * height;
							vec_y.z = vec_y.z * height;
							this.SetVtxPos(idx, ref pos, ref vec_x, ref vec_y);
							rymFXParticle2Base.SetVtxUV(uvs, idx, ref uv0, ref uv1);
							rymFXParticle2Base.SetVtxColor(colors, idx, ref color);
							if (--remain == 0)
							{
								break;
							}
						}
					}
				}
			}
		}
	}
}
