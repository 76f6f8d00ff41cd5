/*
 * Emits a flat quad every 10 frames from the plug's world position while the plug is enabled, with
 * at most sixteen slots in one block. Update calls E, which claims a free slot and then calls P.
 * Over a fixed 60-frame life, P grows each quad from 3 to 6 units and moves its colour through a
 * three-part gradient that ends black. P writes vertices, UVs and colour into this object's
 * arrays, and Update then assigns the vertices and UVs to the mesh. A slot is free while its frame
 * equals float.MaxValue.
 */
using rhyme;
using UnityEngine;

namespace eel
{
	internal class EeL_btl_range_tornado_01p1 : rymFXParticle2Base
	{
		private class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			/// <summary>
			/// Random bits; bits 16 and 17 pick the horizontal and vertical UV flip in P.
			/// </summary>
			public uint unique;
			/// <summary>
			/// float.MaxValue marks a free slot; a negative value means the particle was spawned
			/// late and has not been advanced yet.
			/// </summary>
			public float frame = float.MaxValue;
		}

		private class Block
		{
			public int use_count;
			/// <summary>
			/// First vertex index of the block; slot j's quad starts at idx_top + 4 × j.
			/// </summary>
			public int idx_top;
			public EeL_btl_range_tornado_01p1.Ptcl[] ptcls = new EeL_btl_range_tornado_01p1.Ptcl[16];

			public Block(int idx)
			{
				this.idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new EeL_btl_range_tornado_01p1.Ptcl();
				}
			}
		}

		private EeL_btl_range_tornado_01p1.Block[] m_blocks = new EeL_btl_range_tornado_01p1.Block[1];

		public EeL_btl_range_tornado_01p1() : base(1)
		{
		}

		public override void Init()
		{
			// A 60-frame life and a 10-frame interval give about six live particles on a steady
			// clock, the same as this cap.
			this.m_max_ptcl_num = 6u;
			Vector2[] uvs = new Vector2[]
			{
				default(Vector2),
				default(Vector2),
				default(Vector2),
				default(Vector2)
			};
			base.InitMesh(16, new Color(1f, 1f, 1f, 1f) * this.m_plug.real_color, uvs);
			for (int i = 0; i < 1; i++)
			{
				this.m_blocks[i] = new EeL_btl_range_tornado_01p1.Block(i * 64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			this.E(elapsed_frame, this.m_fx.GetCurFrame(), true);
			// Runs after E, so the arrays that P just filled are the ones handed to the mesh.
			this.m_mesh.vertices = this.m_verts;
			this.m_mesh.uv = this.m_uvs;
		}

		private void E(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float local_frame = cur_frame - this.m_plug.start;
			bool enable = this.m_plug.IsEnable(cur_frame);
			if (enable && base.CanEmit())
			{
				this.m_emit_frame -= elapsed_frame;
				if (this.m_emit_frame <= 0f)
				{
					Vector3 position = this.m_plug.transform.position;
					while (this.m_emit_frame <= 0f)
					{
						float rate = local_frame / this.m_plug.frame_num;
						float late_frame = -this.m_emit_frame;
						// A particle later than its 60-frame life would already be gone, so it is
						// skipped.
						if (late_frame <= 60f)
						{
							EeL_btl_range_tornado_01p1.Ptcl ptcl = null;
							int find_x = this.m_find_x;
							int find_y = this.m_find_y;
							// Sixteen tries cover the whole single block; a full block leaves ptcl
							// null and the particle is dropped.
							int tries = 16;
							for (;;)
							{
								EeL_btl_range_tornado_01p1.Block block = this.m_blocks[find_y];
								while (find_x < 16)
								{
									if (block.ptcls[find_x].frame == float.MaxValue)
									{
										ptcl = block.ptcls[find_x];
										block.use_count++;
										this.m_active_num++;
										this.m_find_x = find_x + 1;
										this.m_find_y = find_y;
										tries = 0;
										break;
									}
									find_x++;
									tries--;
								}
								find_x = 0;
								if (++find_y >= 1)
								{
									find_y = 0;
								}
								if (tries <= 0)
								{
									break;
								}
							}
							// Replaces the cursor set on a hit, so the next search starts again at
							// slot 0.
							this.m_find_x = find_x;
							this.m_find_y = find_y;
							bool not_found = ptcl == null;
							if (!not_found)
							{
								ptcl.frame = -late_frame;
								ptcl.init_pos = position;
								// Every particle starts at the local origin, and P never moves pos
								// afterwards.
								ptcl.pos.x = (ptcl.pos.y = (ptcl.pos.z = 0f));
								ptcl.unique = this.m_rand.GetUIntMax();
							}
						}
						// One particle every 10 frames; a large elapsed step emits several in one
						// call, each aged by its own lateness.
						this.m_emit_frame += 10f;
					}
				}
			}
			this.P(elapsed_frame);
		}

		private void P(float elapsed_frame)
		{
			Vector3 scale;
			Vector3 pos;
			Vector3 up;
			Quaternion rot;
			rymMatrix3x3 rot_mtx;
			Vector3 trans;
			Vector3 right;
			bool trs = base.GetTRS(out trans, out rot, out scale, out rot_mtx, out pos, out right, out up);
			bool advance = elapsed_frame > 0f;
			Vector2 uv_min = new Vector2(0f, 0f);
			Vector2 uv_max = new Vector2(1f, 1f);
			Vector2 uv0 = default(Vector2);
			Vector2 uv1 = default(Vector2);
			Color real_color = this.m_plug.real_color;
			Color color = default(Color);
			this.m_update_color = true;
			color.a = real_color.a;
			Vector3 base_right = Vector3.right;
			Vector3 forward = Vector3.forward;
			Vector3 size = new Vector3(1f, 1f, 1f);
			Vector2[] uvs = this.m_uvs;
			Color[] colors = this.m_colors;
			EeL_btl_range_tornado_01p1.Block[] blocks = this.m_blocks;
			for (int i = 0; i < blocks.Length; i++)
			{
				EeL_btl_range_tornado_01p1.Block block = blocks[i];
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int use_count = block.use_count;
					for (int j = 15; j >= 0; j--)
					{
						EeL_btl_range_tornado_01p1.Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != float.MaxValue)
						{
							int vtx_idx = block.idx_top + (j << 2);
							float r;
							float frame;
							if (advance)
							{
								if (ptcl.frame >= 0f)
								{
									frame = elapsed_frame;
									ptcl.frame += frame;
								}
								else
								{
									frame = ptcl.frame;
									r = frame * -1f;
									ptcl.frame = r;
								}
								// Past 60 frames, the quad's vertices are cleared through ClearVtx
								// and the slot is freed.
								if (ptcl.frame > 60f)
								{
									base.ClearVtx(vtx_idx);
									ptcl.frame = float.MaxValue;
									block.use_count--;
									this.m_active_num--;
									if (--use_count == 0)
									{
										break;
									}
									continue;
								}
								else
								{
									frame = ptcl.frame;
									// r is age / 60, the fraction of life from 0 to 1.
									r = frame * 0.016667f;
								}
							}
							else
							{
								frame = ptcl.frame;
								r = frame * 0.016667f;
							}
							right = base_right;
							up = forward;
							float ease = r;
							// Quadratic ease-out grows the quad from 3 to 6 units; r = 0.5 gives
							// ease 0.75 and a size of 5.25.
							ease = -ease * (ease - 2f);
							float width_rate = 0.5f + 0.5f * ease;
							float height_rate = 0.5f + 0.5f * ease;
							size.x = 6f * width_rate;
							size.y = 6f * height_rate;
							float t_sq = r;
							float red;
							float green;
							float blue;
							// First fifth of life: red goes from 0.503 to 1 and green from 0 to
							// 0.753, with blue full. r = 0.1 gives t = 0.5, red about 0.751 and
							// green about 0.377.
							if (t_sq < 0.2f)
							{
								t_sq *= 5f;
								red = 0.502935f + 0.497065f * t_sq;
								green = 0.753425f * t_sq;
								blue = 1f;
							}
							else if (t_sq < 0.5f)
							{
								// From 0.2 to 0.5, red falls from 1 to 0.252 and green from 0.753
								// to 0.252, with blue still full. Both ends meet the neighbouring
								// segments, so the colour never jumps.
								t_sq = (t_sq - 0.2f) * 3.333333f;
								red = 1f + -0.747554f * t_sq;
								green = 0.753425f + -0.500979f * t_sq;
								blue = 1f;
							}
							else
							{
								// The last half fades red and green from 0.252 to 0 and blue from
								// 1 to 0, reaching black at the end of life.
								t_sq = (t_sq - 0.5f) * 2f;
								red = 0.252446f + -0.252446f * t_sq;
								green = 0.252446f + -0.252446f * t_sq;
								blue = 1f - t_sq;
							}
							color.r = real_color.r * red;
							color.g = real_color.g * green;
							color.b = real_color.b * blue;
							// A clear bit maps uv0 to 1 and uv1 to 0, and a set bit does the
							// reverse, so each particle gets one of four mirrorings.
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
							if (trs)
							{
								pos.x = ptcl.pos.x * scale.x;
								pos.y = ptcl.pos.y * scale.y;
								pos.z = ptcl.pos.z * scale.z;
							}
							else
							{
								pos = ptcl.pos;
							}
							rot_mtx.GetRotate(out pos, ref pos);
							base.Rot2Vec(ref right, ref up, ref rot_mtx);
							// Adding and then subtracting trans leaves pos as the rotated, scaled
							// offset.
							pos.x = pos.x + trans.x;
							pos.y = pos.y + trans.y;
							pos.z = pos.z + trans.z;
							pos.x = pos.x - trans.x;
							pos.y = pos.y - trans.y;
							pos.z = pos.z - trans.z;
							// Width and height take scale.x and scale.y even when trs is false.
							float width = size.x * scale.x;
							float height = size.y * scale.y;
							right.x = right.x * width;
							right.y = right.y * width;
							right.z = right.z * width;
							up.x = up.x * height;
							up.y = up.y * height;
							up.z = up.z * height;
							base.SetVtxPos(vtx_idx, ref pos, ref right, ref up);
							rymFXParticle2Base.SetVtxUV(uvs, vtx_idx, ref uv0, ref uv1);
							rymFXParticle2Base.SetVtxColor(colors, vtx_idx, ref color);
							if (--use_count == 0)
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
