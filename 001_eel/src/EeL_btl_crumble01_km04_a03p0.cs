/*
 * Runs a pooled billboard particle effect. Each update, if the plug is enabled and emission is
 * allowed, ExecEmit spawns four particles into free slots for every 2 frames of elapsed time, then
 * calls ExecRun. ExecRun ages and moves every live particle, shrinks it, steps it through a 4x4
 * texture atlas and writes its quad into the shared vertex, UV and color arrays. Slots sit in four
 * blocks of sixteen, and a slot is free while its frame equals float.MaxValue. Per-block use_count
 * and the inherited m_active_num count the slots in use. Init must build the mesh and blocks
 * before Update copies the arrays into the mesh.
 */
using UnityEngine;
using System;
using sfp = rymDefine.ScriptFloatParameter;
using rhyme;
namespace eel
{
	//********************************************************
	internal class EeL_btl_crumble01_km04_a03p0 : rymFXParticle2Base
	{
		/// <summary>
		/// Per-particle state. A negative frame marks a particle that was backdated at spawn and
		/// has not been stepped yet. fv0 is a per-frame drift and fv1 a per-frame acceleration,
		/// both in world axes.
		/// </summary>
		private class Ptcl
		{
			public Vector3			pos;
			public Vector3			init_pos;
			public float			life;
			public Vector3			speed;
			public Quaternion		rot;
			public float			scale_x;
			public float			scale_y;
			public uint				unique;
			/// <summary>
			/// float.MaxValue marks the slot as free, so every new Ptcl starts out unused.
			/// </summary>
			public float			frame				= float.MaxValue;
			public Vector3			fv0;
			public Vector3			fv1;
		};

		/// <summary>
		/// Sixteen slots that own four consecutive vertices each, starting at vertex idx_top.
		/// </summary>
		private class Block
		{
			public int				use_count;
			public int				idx_top;
			public Ptcl[]			ptcls				= new Ptcl[16];
			public Block( int idx )
			{
				idx_top = idx;
				for( int i = 0; i < 16; i++ )
				{
					ptcls[i] = new Ptcl();
				}
			}
		}
		/// <summary>
		/// Four blocks give sixty-four slots, one for each quad that Init allocates.
		/// </summary>
		private Block[]				m_blocks			= new Block[4];

		public EeL_btl_crumble01_km04_a03p0() : base( 0 )
		{
		}

		//--------------------------------------------------------
		/// <summary>
		//  uv
		/// </summary>
		private static Vector2[]		ms_uvs				=
		{
			new Vector2( 0.0f / 1024.0f + 0.0f / 4.0f, 768.0f / 1024.0f + 0.0f / 4.0f ),
			new Vector2( 0.0f / 1024.0f + 1.0f / 4.0f, 768.0f / 1024.0f + 0.0f / 4.0f ),
			new Vector2( 0.0f / 1024.0f + 2.0f / 4.0f, 768.0f / 1024.0f + 0.0f / 4.0f ),
			new Vector2( 0.0f / 1024.0f + 3.0f / 4.0f, 768.0f / 1024.0f + 0.0f / 4.0f ),

			new Vector2( 0.0f / 1024.0f + 0.0f / 4.0f, 512.0f / 1024.0f + 0.0f / 4.0f ),
			new Vector2( 0.0f / 1024.0f + 1.0f / 4.0f, 512.0f / 1024.0f + 0.0f / 4.0f ),
			new Vector2( 0.0f / 1024.0f + 2.0f / 4.0f, 512.0f / 1024.0f + 0.0f / 4.0f ),
			new Vector2( 0.0f / 1024.0f + 3.0f / 4.0f, 512.0f / 1024.0f + 0.0f / 4.0f ),

			new Vector2( 0.0f / 1024.0f + 0.0f / 4.0f, 256.0f / 1024.0f + 0.0f / 4.0f ),
			new Vector2( 0.0f / 1024.0f + 1.0f / 4.0f, 256.0f / 1024.0f + 0.0f / 4.0f ),
			new Vector2( 0.0f / 1024.0f + 2.0f / 4.0f, 256.0f / 1024.0f + 0.0f / 4.0f ),
			new Vector2( 0.0f / 1024.0f + 3.0f / 4.0f, 256.0f / 1024.0f + 0.0f / 4.0f ),

			new Vector2( 0.0f / 1024.0f + 0.0f / 4.0f, 0.0f / 1024.0f + 0.0f / 4.0f ),
			new Vector2( 0.0f / 1024.0f + 1.0f / 4.0f, 0.0f / 1024.0f + 0.0f / 4.0f ),
			new Vector2( 0.0f / 1024.0f + 2.0f / 4.0f, 0.0f / 1024.0f + 0.0f / 4.0f ),
			new Vector2( 0.0f / 1024.0f + 3.0f / 4.0f, 0.0f / 1024.0f + 0.0f / 4.0f ),
		};

		//--------------------------------------------------------
		public override void Init()
		{
			m_max_ptcl_num = 60u;

			Vector2[] uvs = { new Vector2(), new Vector2(), new Vector2(), new Vector2() };
			// Sixty-four quads tinted by the plug color. The corner UVs given here are all zero,
			// because SetVtxUV writes the real ones for each particle.
			InitMesh( 64, new Color( 1.0f, 1.0f, 1.0f, 1.0f ) * m_plug.real_color, uvs );

			for( int i = 0; i < 4; i++ )
			{
				// Each block covers 64 vertices, so block 2, slot 3 writes vertices 128 + 12 = 140
				// to 143.
				m_blocks[i] = new Block( i * 16 * 4 );
			}
		}

		//--------------------------------------------------------
		public override void Update( Camera camera, float elapsed_frame )
		{
			float cur_frame = m_fx.GetCurFrame();

			// ExecEmit also runs ExecRun, so vertices are already updated when they are copied
			// below.
			ExecEmit( elapsed_frame, cur_frame, true );

			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		//--------------------------------------------------------
		private void ExecEmit( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			float rel_frame = cur_frame - m_plug.start;
			bool plug_enable = m_plug.IsEnable( cur_frame );

			if( plug_enable && CanEmit() )
			{
				// The timer counts down by elapsed frames, and each batch adds 2 back. Example:
				// timer 0.5 with 3 elapsed gives -2.5, which spawns a batch aged 2.5 and then a
				// batch aged 0.5, and the timer ends at 1.5.
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= 0.0f )
				{
					Vector3 wld_pos = m_plug.transform.position;
					Quaternion wld_rot = m_plug.transform.rotation;
					rymMatrix3x3 wld_mtx = new rymMatrix3x3();
					wld_mtx.FromQuaternion( ref wld_rot );
					Vector3 wld_scale = m_plug.transform.lossyScale;
					// When the lossy scale is 1 on all axes, x is set to float.MaxValue as a flag,
					// so the scale multiplies below are skipped.
					if( (Mathf.Abs( 1.0f - wld_scale.x ) < 1e-06f) &&
						(Mathf.Abs( 1.0f - wld_scale.y ) < 1e-06f) &&
						(Mathf.Abs( 1.0f - wld_scale.z ) < 1e-06f) )
					{
						wld_scale.x = float.MaxValue;
					}

					while( m_emit_frame <= 0.0f )
					{
						float emit_frame = rel_frame;
						float emit_rate = emit_frame / m_plug.frame_num;
						int emit_num = 4;

						// How many frames ago this batch was due. It is stored as a negative frame
						// so that the first run step advances the particle by exactly that age.
						float emit_org_frame = -m_emit_frame;
						for( ; emit_num > 0; emit_num-- )
						{
							float life = 45.0f + m_rand.GetFloatSymmetry( 15.0f );
							// A particle whose whole life has already passed before this update is
							// never placed.
							if( emit_org_frame <= life )
							{
								Ptcl ptcl = null;
								// Scans for a free slot from the saved cursor, wrapping across
								// blocks. i drops only on occupied slots, so at most 64 slots are
								// checked.
								int find_x = m_find_x;
								int find_y = m_find_y;
								for( int i = 4 * 16; i > 0; )
								{
									Block block = m_blocks[find_y];
									while( find_x < 16 )
									{
										if( block.ptcls[find_x].frame == float.MaxValue )
										{
											ptcl = block.ptcls[find_x];
											block.use_count++;
											m_active_num++;
											m_find_x = find_x + 1;
											m_find_y = find_y;
											i = 0;
											break;
										}
										find_x++;
										i--;
									}

									find_x = 0;
									if( ++find_y >= 4 )
									{
										find_y = 0;
									}
								}
								// Once the search ends, whether or not a slot was found, the
								// cursor is left at slot 0 of the block after the last one
								// visited.
								m_find_x = find_x;
								m_find_y = find_y;
								if( ptcl == null )
								{
									// With all slots taken, this particle is dropped and the timer
									// still advances.
									continue;
								}

								ptcl.life = life;
								ptcl.frame = -emit_org_frame;
								ptcl.init_pos = wld_pos;

								// The local drift (0, 0.04, -0.04) per frame is rotated into world
								// space and scaled unless the scale is unit.
								wld_mtx.GetRotate( out ptcl.fv0, 0.0f, 0.04f, -0.04f );
								if( wld_scale.x != float.MaxValue )
								{
									ptcl.fv0.x *= wld_scale.x;
									ptcl.fv0.y *= wld_scale.y;
									ptcl.fv0.z *= wld_scale.z;
								}
								// The local pull (0, -0.002, 0) is rotated into world space.
								// ExecRun applies it as a per-frame acceleration.
								wld_mtx.GetRotate( out ptcl.fv1, 0.0f, -0.002f, 0.0f );
								if( wld_scale.x != float.MaxValue )
								{
									ptcl.fv1.x *= wld_scale.x;
									ptcl.fv1.y *= wld_scale.y;
									ptcl.fv1.z *= wld_scale.z;
								}

								// The particle starts within ±0.8 on local X and Y, with a random
								// roll of up to ±2π about Z.
								ptcl.pos.x = m_rand.GetFloatSymmetry( 0.8f );
								ptcl.pos.y = m_rand.GetFloatSymmetry( 0.8f );
								ptcl.pos.z = 0.0f;
								float rot_z = m_rand.GetFloatSymmetry( 2.0f * Mathf.PI );
								rymUtil.QuaternionZXY( out ptcl.rot, rot_z, 0.0f, 0.0f );

								// The outward direction from the local origin, tilted by up to
								// ±30° about each axis.
								ptcl.speed = ptcl.pos;
								ptcl.speed.Normalize();
								rymUtil.RotateZXY(
									ref ptcl.speed,
									m_rand.GetFloatSymmetry( 1.0f / 6.0f * Mathf.PI ),
									m_rand.GetFloatSymmetry( 1.0f / 6.0f * Mathf.PI ),
									m_rand.GetFloatSymmetry( 1.0f / 6.0f * Mathf.PI ) );

								// Each axis gets a size between 0.075 and 0.325.
								float scale_x = 0.2f + m_rand.GetFloatSymmetry( 0.125f );
								float scale_y = 0.2f + m_rand.GetFloatSymmetry( 0.125f );
								ptcl.scale_x = scale_x;
								ptcl.scale_y = scale_y;
								// Bits 16 and 17 of this random value later choose horizontal and
								// vertical texture mirroring.
								ptcl.unique = m_rand.GetUIntMax();
							}
						}

						m_emit_frame += 2.0f;
					}
				}
			}

			ExecRun( elapsed_frame );
		}

		//--------------------------------------------------------
		private void ExecRun( float elapsed_frame )
		{
			Vector3 wld_pos;
			Quaternion wld_rot;
			Vector3 wld_scale;
			rymMatrix3x3 wld_rot_mtx;
			Vector3 proj_v0;
			Vector3 proj_v1;
			// Gets the emitter world position, scale and rotation matrix. use_trs decides whether
			// local offsets are multiplied by the world scale.
			bool use_trs = GetTRS(
				out wld_pos,
				out wld_rot,
				out wld_scale,
				out wld_rot_mtx,
				out proj_v0,
				out proj_v1,
				out proj_v1
			);

			// When the elapsed time is zero, particles are only redrawn and are neither aged nor
			// moved.
			bool is_run = (elapsed_frame > 0.0f);

			Vector2 uv_l = new Vector2( 0.0f, 0.0f );
			Vector2 uv_r = new Vector2( 1.0f, 1.0f );
			Vector2 uv0 = new Vector2();
			Vector2 uv1 = new Vector2();
			Color emit_col = new Color( m_plug.real_color.r, m_plug.real_color.g, m_plug.real_color.b, m_plug.real_color.a );
			bool update_col = (m_plug.update_color || m_update_color);
			Quaternion base_rot = new Quaternion();
			Vector3 scale = new Vector3( 1.0f, 1.0f, 1.0f );
			Vector2[] mesh_uvs = m_uvs;
			Color[] mesh_col = m_colors;

			//--------------------------------
			foreach( Block block in m_blocks )
			{
				// Init fills the blocks from the front, so the first null ends the pass.
				if( block == null )
				{
					break;
				}

				if( block.use_count <= 0 )
				{
					continue;
				}

				// A local count of live slots lets the scan stop as soon as every live particle in
				// the block is handled.
				int use_count = block.use_count;
				for( int i = 16 - 1; i >= 0; i-- )
				{
					Ptcl ptcl = block.ptcls[i];
					if( ptcl.frame == float.MaxValue )
					{
						continue;
					}

					int idx = block.idx_top + (i << 2);

					float frame;
					float alpha;
					float ptcl_elapsed_frame;
					if( is_run )
					{
						// A freshly spawned particle takes its backdated age as this step. For
						// example, frame -2.5 becomes 2.5 and the particle moves by 2.5 frames.
						if( ptcl.frame >= 0.0f )
						{
							ptcl_elapsed_frame = elapsed_frame;
							ptcl.frame += ptcl_elapsed_frame;
						}
						else
						{
							ptcl_elapsed_frame = -ptcl.frame;
							ptcl.frame = ptcl_elapsed_frame;
						}
						
						// Past its life the quad is cleared and the slot freed, with all three
						// counts kept in step.
						if( ptcl.frame > ptcl.life )
						{
							ClearVtx( idx );

							ptcl.frame = float.MaxValue;
							block.use_count--;
							m_active_num--;
							use_count--;
							if( use_count == 0 )
							{
								break;
							}
							continue;
						}
						
						frame = ptcl.frame;
						// Normalized age from 0 to 1, which drives the shrink.
						alpha = frame / ptcl.life;

						// Converts the step into distance: 0.04 units per frame along speed.
						ptcl_elapsed_frame *= 0.04f;

						ptcl.pos.x += ptcl.speed.x * ptcl_elapsed_frame;
						ptcl.pos.y += ptcl.speed.y * ptcl_elapsed_frame;
						ptcl.pos.z += ptcl.speed.z * ptcl_elapsed_frame;
					}
					else
					{
						frame = ptcl.frame;
						alpha = frame / ptcl.life;
					}

					base_rot = ptcl.rot;

					float lx;
					{
						// Size falls as 1 - 0.8·age². Example: halfway through life this gives
						// 0.8, and at death 0.2.
						float r = alpha;
						r *= r;
						lx = 1.0f + (-0.8f * r);
					}
					float ly;
					{
						float r = alpha;
						r *= r;
						ly = 1.0f + (-0.8f * r);
					}
					scale.x = ptcl.scale_x * lx;
					scale.y = ptcl.scale_y * ly;

					// When the bit is clear, u runs from 1 to 0, which mirrors the quad
					// horizontally.
					if( (ptcl.unique & 0x10000) == 0 )
					{
						uv0.x = uv_r.x;
						uv1.x = uv_l.x;
					}
					else
					{
						uv0.x = uv_l.x;
						uv1.x = uv_r.x;
					}
					if( (ptcl.unique & 0x20000) == 0 )
					{
						uv0.y = uv_r.y;
						uv1.y = uv_l.y;
					}
					else
					{
						uv0.y = uv_l.y;
						uv1.y = uv_r.y;
					}
					// Advances one atlas cell per frame, looping every 16 frames. Example: frame
					// 20 gives 1.25, wrapped to 0.25, which picks cell 3.
					float uv_frame = ptcl.frame * (1.0f / 16.0f);
					if( uv_frame > 1.0f )
					{
						uv_frame %= 1.0f;
					}
					uint uv_idx = (uint)(15.999f * uv_frame);
					if( (ptcl.unique & 0x10000) == 0 )
					{
						// Mirrored case: uv0.x becomes the cell's left edge plus 0.25 and uv1.x
						// the left edge. This is the same cell span as the other branch, reversed.
						uv0.x = uv0.x - (1.0f - ms_uvs[uv_idx].x) + (1.0f / 4.0f);
						uv1.x = uv0.x - (1.0f / 4.0f);
					}
					else
					{
						// uv0.x starts at 0 here, so the span runs from the cell's left edge to
						// 0.25 past it.
						uv0.x += ms_uvs[uv_idx].x;
						uv1.x = uv0.x + (1.0f / 4.0f);
					}
					if( (ptcl.unique & 0x20000) == 0 )
					{
						uv0.y = uv0.y - (1.0f - ms_uvs[uv_idx].y) + (1.0f / 4.0f);
						uv1.y = uv0.y - (1.0f / 4.0f);
					}
					else
					{
						uv0.y += ms_uvs[uv_idx].y;
						uv1.y = uv0.y + (1.0f / 4.0f);
					}

					Vector3 pos;
					// The local offset is scaled, then rotated into world space and moved by the
					// emitter position.
					if( use_trs )
					{
						pos.x = ptcl.pos.x * wld_scale.x;
						pos.y = ptcl.pos.y * wld_scale.y;
						pos.z = ptcl.pos.z * wld_scale.z;
					}
					else
					{
						pos = ptcl.pos;
					}

					wld_rot_mtx.GetRotate( out pos, ref pos );
					pos.x += wld_pos.x;
					pos.y += wld_pos.y;
					pos.z += wld_pos.z;
					{
						float tmp = ptcl.frame;
						// Linear drift: frame times the per-frame drift.
						pos.x += tmp * ptcl.fv0.x;
						pos.y += tmp * ptcl.fv0.y;
						pos.z += tmp * ptcl.fv0.z;
					}
					{
						float tmp = ptcl.frame;
						// frame·(frame+1)/2 sums the acceleration over every frame elapsed.
						// Example: frame 10 gives 55, so fv1 contributes 55 times -0.002 = -0.11.
						float sum = 0.5f * tmp * (tmp + 1.0f);
						pos.x += sum * ptcl.fv1.x;
						pos.y += sum * ptcl.fv1.y;
						pos.z += sum * ptcl.fv1.z;
					}

					Vector3 proj_0;
					Vector3 proj_1;
					// Rot2VecBB supplies the two quad edge vectors for the particle's roll.
					Rot2VecBB( out proj_0, out proj_1, ref base_rot );
					// SetVtxPos receives positions relative to the emitter, so only the world
					// position is removed again.
					pos.x -= wld_pos.x;
					pos.y -= wld_pos.y;
					pos.z -= wld_pos.z;

					// Edge vectors take the particle size, the shrink factor and the world X and Y
					// scale.
					float sx = scale.x * wld_scale.x;
					float sy = scale.y * wld_scale.y;
					proj_0.x *= sx;
					proj_0.y *= sx;
					proj_0.z *= sx;
					proj_1.x *= sy;
					proj_1.y *= sy;
					proj_1.z *= sy;

					SetVtxPos( idx, ref pos, ref proj_0, ref proj_1 );
					
					SetVtxUV( mesh_uvs, idx, ref uv0, ref uv1 );
					if( update_col )
					{
						SetVtxColor( mesh_col, idx, ref emit_col );
					}

					// Stops once every live slot counted for this block is done.
					if( --use_count == 0 )
					{
						break;
					}
				}
			}
		}
	}
}
