/*
 * Drives a particle effect of up to 32 quads in two 64-vertex blocks, animated through a 4×4
 * texture sheet. While the plug is enabled, OnDraw emits particles on a ring of radius 25 around
 * the plug's spawn-time position. Each particle moves outward and also drifts with a growing
 * offset along a rotated vector fv0. Over the first half of the effect, the gap between emissions
 * lengthens from 1 to 3 frames. The private Update ages each particle against its own random life,
 * moves it, and writes its positions, sheet-cell UVs and colors. Init must run before the public
 * Update, which calls OnDraw and pushes the vertex and UV arrays to the mesh.
 */
namespace eel
{
	class EeL_btl_bakuso_start_01p4 : rhyme.rymFXParticle2Base
	{
		/// <summary>
		/// Two blocks of 16 slots each; the emit scan and the draw loop visit them in order.
		/// </summary>
		Block[] m_blocks = new Block[2];
		static class ID { public const uint btl_bakuso_start_01p4 = 7; }	// object index

		public EeL_btl_bakuso_start_01p4() : base(ID.btl_bakuso_start_01p4) {}

		/// <summary>
		/// Lower-left corners of a 4×4 grid of 0.25 cells, listed row by row from the top row (v
		/// 0.75) downward. Entry i is the cell for animation step i.
		/// </summary>
		static UnityEngine.Vector2[] ms_uvs = new UnityEngine.Vector2[]{
			new UnityEngine.Vector2(0f*0.25f, 0.75f),
			new UnityEngine.Vector2(1f*0.25f, 0.75f),
			new UnityEngine.Vector2(2f*0.25f, 0.75f),
			new UnityEngine.Vector2(3f*0.25f, 0.75f),

			new UnityEngine.Vector2(0f*0.25f, 0.50f),
			new UnityEngine.Vector2(1f*0.25f, 0.50f),
			new UnityEngine.Vector2(2f*0.25f, 0.50f),
			new UnityEngine.Vector2(3f*0.25f, 0.50f),

			new UnityEngine.Vector2(0f*0.25f, 0.25f),
			new UnityEngine.Vector2(1f*0.25f, 0.25f),
			new UnityEngine.Vector2(2f*0.25f, 0.25f),
			new UnityEngine.Vector2(3f*0.25f, 0.25f),

			new UnityEngine.Vector2(0f*0.25f, 0f),
			new UnityEngine.Vector2(1f*0.25f, 0f),
			new UnityEngine.Vector2(2f*0.25f, 0f),
			new UnityEngine.Vector2(3f*0.25f, 0f),
		};

		public override void Init()
		{
			m_max_ptcl_num = 24;
			var uv_init = new UnityEngine.Vector2[]{
				new UnityEngine.Vector2(),
				new UnityEngine.Vector2(),
				new UnityEngine.Vector2(),
				new UnityEngine.Vector2(),
			};
			// Builds 32 quads, one for each slot in both blocks.
			base.InitMesh(16*2, new UnityEngine.Color(1f, 1f, 1f, 1f) * m_plug.real_color, uv_init);

			// Block 0 starts at vertex 0 and block 1 at vertex 64.
			for(int i=0; i<2; i++) m_blocks[i] = new Block(i*16*4);
		}

		public override void Update(UnityEngine.Camera camera, float elapsed_frame)
		{
			OnDraw(
				elapsed_frame,
				m_fx.GetCurFrame(),
				true
			);

			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		void OnDraw(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float elp = cur_frame - m_plug.start;

			bool enable = m_plug.IsEnable(cur_frame);
			if(enable)
			{
				if(this.CanEmit())
				{
					m_emit_frame -= elapsed_frame;
					if(m_emit_frame <= 0f)
					{
						var pos = m_plug.transform.position;
						var rot = m_plug.transform.rotation;
						var rot3x3 = new rhyme.rymMatrix3x3();
						rot3x3.FromQuaternion(ref rot);

						// If the world scale is 1 on every axis within 1e-6, scl.x is set to
						// float.MaxValue as a flag, and fv0 is then left unscaled below.
						var scl = m_plug.transform.lossyScale;
						{
							if(
								UnityEngine.Mathf.Abs(1f-scl.x) < 0.000001f
								&& UnityEngine.Mathf.Abs(1f-scl.y) < 0.000001f
								&& UnityEngine.Mathf.Abs(1f-scl.z) < 0.000001f
							)
							{
								scl.x = float.MaxValue;
							}
						}

						while(m_emit_frame <= 0f)
						{
							// globalRatio is the plug-relative frame divided by frame_num. It is
							// shared by every particle emitted in this call and sets their speed
							// and the next interval.
							float globalRatio = elp/m_plug.frame_num;

							// Each particle's life is 32 plus m_rand.GetFloatSymmetry(8f). A
							// particle already older than its life when it falls due is not
							// spawned.
							float life = (32f+m_rand.GetFloatSymmetry(8f));

							float real_frame = -m_emit_frame;
							if(real_frame <= life)
							{
								{
									Ptcl add_ptcl = null;
									{
										int x = m_find_x;
										int y = m_find_y;
										// Uses the same free-slot scan as a single block, but over
										// up to 32 slots, wrapping from block 1 back to block 0.
										for(int add_num=16*2; add_num>0; ) {
											var block = m_blocks[y];
											for(; x<16; x++, add_num--) {
												var ptcl = block.ptcls[x];
												if(ptcl.frame == float.MaxValue)
												{
													add_ptcl = ptcl;
													block.use_count++;
													m_active_num++;
													m_find_x = x + 1;
													m_find_y = y;
													add_num = 0;
													break;
												}
											}
											x = 0;
											if(++y >= 2) y = 0;
										}
										m_find_x = x;
										m_find_y = y;
									}

									if(add_ptcl != null)
									{
										add_ptcl.life = life;
										add_ptcl.frame = -real_frame;
										add_ptcl.init_pos = pos;
										add_ptcl.init_rot = rot3x3;
										// fv0 is (0.3, 0.2, 0) turned by the plug's spawn rotation
										// and, unless flagged above, scaled by its world scale.
										// The private Update adds it as a growing drift in world
										// space.
										add_ptcl.init_rot.GetRotate(out add_ptcl.fv0, 0.3f, 0.2f, 0f);
										if(scl.x != float.MaxValue)
										{
											add_ptcl.fv0.x *= scl.x;
											add_ptcl.fv0.y *= scl.y;
											add_ptcl.fv0.z *= scl.z;
										}
										{
											float r = m_rand.GetFloat(UnityEngine.Mathf.PI*2.0f);
											// A random angle places the particle on a radius-25
											// circle in the plug's local XY plane. A second random
											// angle gives the quad its roll about Z.
											add_ptcl.pos.x = rhyme.rymSinCos.Sin(r) * 25f;
											add_ptcl.pos.y = rhyme.rymSinCos.Cos(r) * 25f;
											add_ptcl.pos.z = 0f;

											r = m_rand.GetFloatSymmetry(UnityEngine.Mathf.PI*2.0f);
											rhyme.rymUtil.QuaternionZXY(out add_ptcl.rot, r, 0f, 0f);
										}
										{
											// The direction points outward along the normalized
											// ring position. Speed falls linearly from 2 to 0.2
											// over the first half of the effect, then stays at
											// 0.2. For example, globalRatio 0.25 gives sp 0.5 and
											// speed 2 - 0.9 = 1.1.
											add_ptcl.speed = add_ptcl.pos;
											add_ptcl.speed.Normalize();
											float speed = 2f;
											{
												float sp = globalRatio;
												if(sp < 0.5f) {
													sp *= 2f;
													speed = ( 2f + -1.8f * sp );
												}
												else {
													sp = (sp-0.5f) * 2f;
													speed = ( 0.2f );
												}
											}
											add_ptcl.speed.x = add_ptcl.speed.x * speed;
											add_ptcl.speed.y = add_ptcl.speed.y * speed;
											add_ptcl.speed.z = add_ptcl.speed.z * speed;
										}
										{
											// One random value is added to both axes, so height
											// always exceeds width by 10 units.
											var scale = m_rand.GetFloatSymmetry(10f);
											add_ptcl.scale_x = 40f + scale;
											add_ptcl.scale_y = 50f + scale;
										}
										add_ptcl.unique = m_rand.GetUIntMax();
										// w0 and w1 are the start and end of a movement factor
										// blended in the private Update. With w1 at 0, outward
										// motion slows to nothing by the end of life.
										add_ptcl.w0 = 5f+m_rand.GetFloatSymmetry(2f);
										add_ptcl.w1 = 0f;
									}
								}
							}

							float next;
							{
								// The interval grows quadratically from 1 to 3 frames over the
								// first half, then stays at 3. For example, globalRatio 0.25 gives
								// sp 0.25 and next 1.5. The clamp keeps each step at 1 frame or
								// more, so the loop always ends.
								float sp = globalRatio;
								if(sp < 0.5f) {
									sp *= 2f;
									sp *= sp;
									next = 1f + ( 2f * sp );
								}
								else {
									sp = (sp-0.5f) * 2f;
									next = 3f;
								}
							}
							m_emit_frame += ((next>=1f) ? next : 1f);
						}
					}
				}
			}

			Update(elapsed_frame);
		}

		void Update(float elapsed_frame)
		{
			UnityEngine.Vector3 offset;
			UnityEngine.Quaternion rot;
			UnityEngine.Vector3 scl;
			rhyme.rymMatrix3x3 rot3x3;
			bool isoffset = base.GetTRS(
				out offset,
				out rot,
				out scl,
				out rot3x3,
				out var tmp_pos,
				out var tmp_tan,
				out var tmp_bin
				);

			bool is_ptcl_update = (elapsed_frame > 0f);

			UnityEngine.Vector2 vec2_0 = new UnityEngine.Vector2(0f, 0f);
			UnityEngine.Vector2 vec2_1 = new UnityEngine.Vector2(1f, 1f);
			UnityEngine.Vector2 vec2_min = new UnityEngine.Vector2();
			UnityEngine.Vector2 vec2_max = new UnityEngine.Vector2();

			var init_color = m_plug.real_color;
			var cur_color = new UnityEngine.Color();
			m_update_color = true;

			cur_color.r = init_color.r;
			cur_color.a = init_color.a;

			var cur_quat = new UnityEngine.Quaternion();

			var cur_pos = new UnityEngine.Vector3(1f, 1f, 1f);
			var uvs = m_uvs;
			UnityEngine.Color[] colors = m_colors;

			foreach(var blocks in m_blocks)
			{
				if(blocks == null) break;
				if(blocks.use_count <= 0) continue;

				int remain = blocks.use_count;
				for(int i=15; i>=0; i--)
				{
					var ptcl = blocks.ptcls[i];
					if(ptcl.frame == float.MaxValue) continue;

					int start_idx = blocks.idx_top + (i << 2);

					float frame_ratio;
					if(is_ptcl_update)
					{
						float elp;
						if(ptcl.frame >= 0f) {
							elp = elapsed_frame;
							ptcl.frame += elp;
						}
						else {
							// A newborn's negative frame becomes its age, and that age also serves
							// as elp for this step's movement.
							elp = -ptcl.frame;
							ptcl.frame = elp;
						}

						// Each particle expires at its own random life, not at a shared count.
						if(ptcl.frame > ptcl.life)
						{
							ClearVtx(start_idx);
							ptcl.frame = float.MaxValue;
							blocks.use_count--;
							m_active_num--;
							if(--remain == 0) break;
							continue;
						}
						else
						{
							var ratio = ptcl.frame;
							frame_ratio = ratio/ptcl.life;

							#region speed
							{
								float speed;
								float s = frame_ratio;
								// The factor blends w0 toward w1 by ratio². With w0=5 at ratio 0.5
								// it is 5 - 5*0.25 = 3.75; it is then multiplied by the frames
								// advanced and applied along the speed vector.
								s *= s;
								speed = ptcl.w0 + (ptcl.w1 - ptcl.w0) * (s);
								speed = speed * elp;

								ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * speed;
								ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * speed;
								ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * speed;
							}
							#endregion
						}
					}
					else
					{
						var ratio = ptcl.frame;
						frame_ratio = ratio/ptcl.life;
					}

					#region rot
					{
						cur_quat = ptcl.rot;
					}
					#endregion

					#region size
					{
						float size_ratio = frame_ratio;
						// The eased ratio shrinks the size factor from 1.2 to 1.0, applied to the
						// particle's own scale.
						size_ratio = -size_ratio * (size_ratio - 2.0f);
						float size_x = 1.2f + -0.2f * size_ratio;
						float size_y = 1.2f + -0.2f * size_ratio;
						cur_pos.x = ptcl.scale_x * size_x;
						cur_pos.y = ptcl.scale_y * size_y;
					}
					#endregion

					#region color
					{
						float color_ratio = frame_ratio;
						// Red keeps the plug's value, while green eases down to about 0.252 and
						// blue to 0 of theirs.
						color_ratio = -color_ratio * (color_ratio - 2.0f);
						float g = 1.0f + -0.747554004192352f * color_ratio;
						float b = 1f - color_ratio;
						cur_color.g = init_color.g * g;
						cur_color.b = init_color.b * b;
					}
					#endregion

					#region uv
					if((ptcl.unique & 0x10000u) == 0u)
					{
						vec2_min.x = vec2_1.x; vec2_max.x = vec2_0.x;
					}
					else
					{
						vec2_min.x = vec2_0.x; vec2_max.x = vec2_1.x;
					}
					if((ptcl.unique & 0x20000u) == 0u)
					{
						vec2_min.y = vec2_1.y; vec2_max.y = vec2_0.y;
					}
					else
					{
						vec2_min.y = vec2_0.y; vec2_max.y = vec2_1.y;
					}
					{
						// frame_ratio never exceeds 1 at this point, so the factor 15.999 keeps
						// idx within 0..15.
						uint idx = (uint)(15.999f*frame_ratio);
						if((ptcl.unique & 0x10000u) == 0u)
						{
							// On a mirrored axis min starts at 1, so 1 - (1 - u) + 0.25 gives u +
							// 0.25, and max becomes u: the same cell, reversed. For example, idx 5
							// (u 0.25) spans 0.5 down to 0.25.
							vec2_min.x -= (1f-ms_uvs[idx].x)-0.25f;
							vec2_max.x = vec2_min.x - 0.25f;
						}
						else
						{
							vec2_min.x += ms_uvs[idx].x;
							vec2_max.x = vec2_min.x + 0.25f;
						}
						if((ptcl.unique & 0x20000u) == 0u)
						{
							vec2_min.y -= (1f-ms_uvs[idx].y)-0.25f;
							vec2_max.y = vec2_min.y - 0.25f;
						}
						else
						{
							vec2_min.y += ms_uvs[idx].y;
							vec2_max.y = vec2_min.y + 0.25f;
						}
					}
					#endregion

					#region pos
					var pos = ptcl.pos;
					if(isoffset)
					{
						pos.x = pos.x * scl.x;
						pos.y = pos.y * scl.y;
						pos.z = pos.z * scl.z;
					}

					ptcl.init_rot.GetRotate(out pos, ref pos);
					pos.x = pos.x + ptcl.init_pos.x;
					pos.y = pos.y + ptcl.init_pos.y;
					pos.z = pos.z + ptcl.init_pos.z;

					// The term n(n+1)/2 with n = frame - 1 sums 1+2+...+n, so the drift grows like
					// constant acceleration: 0 at frame 1, 1 at frame 2, 3 at frame 3 and 6 at
					// frame 4.
					if(1f <= ptcl.frame)
					{
						var frame = ptcl.frame-1f;
						var frame_offset = frame*0.5f*(frame+1f);
						pos.x = pos.x + frame_offset*ptcl.fv0.x;
						pos.y = pos.y + frame_offset*ptcl.fv0.y;
						pos.z = pos.z + frame_offset*ptcl.fv0.z;
					}

					// The edge vectors come from the particle's own rotation rather than from the
					// camera's.
					base.Rot2Vec(out tmp_tan, out tmp_bin, ref cur_quat);

					// Positions are written relative to the object offset because init_pos is in
					// world space.
					pos.x = pos.x - offset.x;
					pos.y = pos.y - offset.y;
					pos.z = pos.z - offset.z;

					var vtx_size_x = cur_pos.x * scl.x;
					var vtx_size_y = cur_pos.y * scl.y;
					tmp_tan.x *= vtx_size_x;
					tmp_tan.y *= vtx_size_x;
					tmp_tan.z *= vtx_size_x;
					tmp_bin.x *= vtx_size_y;
					tmp_bin.y *= vtx_size_y;
					tmp_bin.z *= vtx_size_y;

					base.SetVtxPos(start_idx, ref pos, ref tmp_tan, ref tmp_bin);
					#endregion

					rhyme.rymFXParticle2Base.SetVtxUV(uvs, start_idx, ref vec2_min, ref vec2_max);
					rhyme.rymFXParticle2Base.SetVtxColor(colors, start_idx, ref cur_color);

					if(--remain == 0) break;
				}
			}
		}

		class Ptcl
		{
			/// <summary>
			/// float.MaxValue marks a free slot, and a negative value marks a particle spawned but
			/// not yet aged.
			/// </summary>
			public float frame = float.MaxValue;
			public UnityEngine.Vector3 pos;
			public UnityEngine.Vector3 init_pos;//生成時点での oneshot の初期位置
			public rhyme.rymMatrix3x3 init_rot;//生成時点での oneshot の初期回転
			public float life;
			public UnityEngine.Vector3 speed;
			public UnityEngine.Quaternion rot;
			public float scale_x;
			public float scale_y;
			public uint unique;
			/// <summary>
			/// fv0 is the world-space step that the frame-based drift multiplies, fixed at spawn.
			/// </summary>
			public UnityEngine.Vector3 fv0;
			public float w0;
			public float w1;
		}

		class Block
		{
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];
			
			public Block(int idx)
			{
				idx_top = idx;
				for(int i=0; i<16; i++) ptcls[i] = new Ptcl();
			}
		}
	}
}
