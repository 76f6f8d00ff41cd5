/*
 * Animates a layer of tall, stretching quads. UpdatePtcl spawns a particle every 8 frames into a
 * 16-slot pool, with a slightly random base width and height. UpdateVertices ages each particle,
 * frees it after 16 frames, and resizes, tints, rotates and offsets its quad. Update pushes only
 * vertices to the mesh, since the UVs given to InitMesh are never rewritten; colors go into
 * m_colors with m_update_color set.
 */
using rhyme;

namespace eel
{
	internal class EeL_btl_hit_atkup_01p0 : rymFXParticle2Base
	{

		class Ptcl
		{
			public float frame = float.MaxValue;

			public UnityEngine.Vector3 pos;

			public UnityEngine.Vector3 init_pos;

			public float scale_x;

			public float scale_y;

		}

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

		public EeL_btl_hit_atkup_01p0() : base(0 )
		{
		}

		public override void Init()
		{
			this.m_max_ptcl_num = 2u;
			// Fixed corner UVs for every quad; nothing in this class rewrites them.
			UnityEngine.Vector2[] uvs = new UnityEngine.Vector2[]
			{
				new UnityEngine.Vector2(0f, 0f)
				,new UnityEngine.Vector2(1f, 0f)
				,new UnityEngine.Vector2(0f, 1f)
				,new UnityEngine.Vector2(1f, 1f)
			};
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
					for (; this.m_emit_frame <= 0f; this.m_emit_frame += 8f)
					{
						float emit_local = local_frame;
						float rate = emit_local / this.m_plug.frame_num;
						float past = -this.m_emit_frame;
						// Up to 16 frames of catch-up are allowed, matching the 16-frame life.
						// Example: m_emit_frame -15 spawns at past 15, then at past 7, and stops
						// at 1.
						if (past <= 16f)
						{
							Ptcl ptcl = null;
							int i = this.m_find_x;
							int j = this.m_find_y;
							int rest = 16;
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
							ptcl.frame = -past;
							ptcl.init_pos = position;
							ptcl.pos.x = (ptcl.pos.y = ptcl.pos.z = 0f);
							float scale_x;
							float scale_y;
							// One random offset is added to both base sizes, so the width (about
							// 2) and the height (about 6) shift together.
							float rnd = this.m_rand.GetFloatSymmetry(0.1f);
							scale_x = 2f + rnd;
							scale_y = 6f + rnd;
							ptcl.scale_x = scale_x;
							ptcl.scale_y = scale_y;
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
			UnityEngine.Color real_color = this.m_plug.real_color;
			UnityEngine.Color color;
			color = new UnityEngine.Color();
			this.m_update_color = true;
			color.a = real_color.a;
			UnityEngine.Vector3 axis_x;
			UnityEngine.Vector3 axis_y;
			// The quaternion (0.7071, 0, 0, 0.7071) is a quarter turn about X. It is passed with
			// plug_pos to Rot2VecBBY to get the base axes.
			UnityEngine.Quaternion bb_rot = new UnityEngine.Quaternion(0.7071068f, 0f, 0f, 0.7071068f);
			base.Rot2VecBBY(out axis_x, out axis_y, ref bb_rot, ref plug_pos);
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
					// remain counts the live slots still to visit, so the backward scan can stop
					// early.
					int remain = block.use_count;
					for (int j = 15; j >= 0; j--)
					{
						Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != float.MaxValue)
						{
							int idx = block.idx_top + j * 4;
							float t;
							float life;
							if (advance)
							{
								if (ptcl.frame >= 0f)
								{
									t = elapsed_frame;
									ptcl.frame = ptcl.frame + t;
								}
								else
								{
									// A fresh spawn's negated start age becomes its age here,
									// instead of adding elapsed_frame.
									t = -ptcl.frame;
									ptcl.frame = t;
								}
								// Lifetime is 16 frames here. Survivors get t = age * 0.0625, that
								// is, age / 16.
								if (ptcl.frame > 16f)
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
									t = life * 0.0625f;
								}
							}
							else
							{
								life = ptcl.frame;
								t = life * 0.0625f;
							}
							vec_x = axis_x;
							vec_y = axis_y;
							// Squaring t keeps the change slow early on. Width falls to 0.1 of
							// base and height grows from 0.5 to 2 times base. For example, t 0.5
							// gives t2 0.25, width 2 * 0.775 = 1.55 and height 6 * 0.875 = 5.25
							// for unjittered sizes.
							float t2 = t;
							t2 *= t2;
							float scale_w = 1f + -0.9f * t2;
							float scale_h = 0.5f + 1.5f * t2;
							size.x = ptcl.scale_x * scale_w;
							size.y = ptcl.scale_y * scale_h;
							float red;
							float green;
							float blue;
							float key = t;
							// The tint rises to (0.127, 0.503, 0.753) by t 0.2, eases to (0,
							// 0.127, 0.503) by t 0.5, then fades to black at t 1.
							if (key < 0.2f)
							{
								key *= 5f;
								red = 0.1272018f * key;
								green = 0.5029354f * key;
								blue = 0.7534246f * key;
							}
							else if (key < 0.5f)
							{
								key = (key - 0.2f) * 3.333333f;
								red = 0.1272018f + -0.1272018f * key;
								green = 0.5029354f + -0.375733f * key;
								blue = 0.7534246f + -0.25049f * key;
							}
							else
							{
								key = (key - 0.5f) * 2f;
								red = 0f;
								green = 0.1272018f + -0.1272018f * key;
								blue = 0.5029354f + -0.5029354f * key;
							}
							color.r = real_color.r * red;
							color.g = real_color.g * green;
							color.b = real_color.b * blue;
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
							// The billboard axes are rotated by the plug's rotation matrix. They
							// are fresh copies of axis_x and axis_y, so the rotation is applied
							// once per particle.
							base.Rot2Vec(ref vec_x, ref vec_y, ref rot_mtx);
							pos.x = pos.x + plug_pos.x;
							pos.y = pos.y + plug_pos.y;
							pos.z = pos.z + plug_pos.z;
							pos.x = pos.x - plug_pos.x;
							pos.y = pos.y - plug_pos.y;
							pos.z = pos.z - plug_pos.z;
							float width = size.x * vScale.x;
							float height = size.y * vScale.y;
							// The centre is moved along vec_y by -0.8 of the height; for example,
							// height 5.25 shifts it by -4.2. This must happen before vec_y is
							// scaled below, or the shift would be multiplied by the height twice.
							float offset = -0.8f * height;
							pos.x = pos.x + vec_y.x * offset;
							pos.y = pos.y + vec_y.y * offset;
							pos.z = pos.z + vec_y.z * offset;
							vec_x.x = vec_x.x * width;
							vec_x.y = vec_x.y * width;
							vec_x.z = vec_x.z * width;
							vec_y.x = vec_y.x * height;
							vec_y.y = vec_y.y * height;
							vec_y.z = vec_y.z * height;
							this.SetVtxPos(idx, ref pos, ref vec_x, ref vec_y);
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
