/*
 * Drives a pooled spark effect. While its plug is enabled, E spawns two sparks per emission step
 * on a disc around the emitter and copies the emitter's position and rotation into each one. P
 * then ages each live spark, moves it and writes its quad into the shared mesh arrays. Sparks live
 * in three Blocks of sixteen slots, each slot owning four consecutive vertices, and a slot counts
 * as free while its frame holds float.MaxValue. Update runs E, which ends by calling P, before it
 * copies m_verts and m_uvs into m_mesh.
 */
namespace eel
{
	using rhyme;
	internal class EeL_btl_restart_03p6 : rymFXParticle2Base
	{
		#region CONSTRUCTOR/DESTROY
		public EeL_btl_restart_03p6()
			: base(  6 )
		{
		}
		#endregion
		#region CONSTANT
		#endregion
		#region STATIC
		/// <summary>
		/// Lower-left corners of a 4x4 flipbook grid, row by row from the top row (v = 3/4)
		/// downward. P picks entry (uint)(15.999 * ratio), so a spark halfway through its life
		/// (ratio 0.5) shows entry 7 at (3/4, 2/4).
		/// </summary>
		static UnityEngine.Vector2[] ms_uvs =
		{
			new UnityEngine.Vector2( 0, 3.0f/4 )
			,new UnityEngine.Vector2( 1.0f/4, 3.0f/4 )
			,new UnityEngine.Vector2( 2.0f/4, 3.0f/4 )
			,new UnityEngine.Vector2( 3.0f/4, 3.0f/4 )
			,new UnityEngine.Vector2( 0, 2.0f/4 )
			,new UnityEngine.Vector2( 1.0f/4, 2.0f/4 )
			,new UnityEngine.Vector2( 2.0f/4, 2.0f/4 )
			,new UnityEngine.Vector2( 3.0f/4, 2.0f/4 )
			,new UnityEngine.Vector2( 0, 1.0f/4 )
			,new UnityEngine.Vector2( 1.0f/4, 1.0f/4 )
			,new UnityEngine.Vector2( 2.0f/4, 1.0f/4 )
			,new UnityEngine.Vector2( 3.0f/4, 1.0f/4 )
			,new UnityEngine.Vector2( 0, 0 )
			,new UnityEngine.Vector2( 1.0f/4, 0 )
			,new UnityEngine.Vector2( 2.0f/4, 0 )
			,new UnityEngine.Vector2( 3.0f/4, 0 )
		};
		#endregion
		#region PUBLIC
		public override void Init()
		{
			m_max_ptcl_num = 48;
			UnityEngine.Vector2[] sprite_uvs;
			sprite_uvs = new UnityEngine.Vector2[]
			{
				new UnityEngine.Vector2(),new UnityEngine.Vector2()
				,new UnityEngine.Vector2(),new UnityEngine.Vector2()
			};
			InitMesh( 48, new UnityEngine.Color( 1, 1, 0, 1 )
				* m_plug.real_color, sprite_uvs );
			// Each block owns 16 quads of 4 vertices, so block i starts at vertex 64*i (0, 64,
			// 128), matching the 48-particle mesh.
			for ( int i = 0; i < 3; ++i )
				m_blocks[i] = new Block( i * (4*16) );
		}
		public override void Update( UnityEngine.Camera camera, float elapsed_frame )
		{
			E( elapsed_frame, m_fx.GetCurFrame(), true );
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		#endregion
		#region PRIVATE
		void E( float elapsed_frame, float cur_frame
				, bool enable_skip )
		{
			float frame;
			// frame is the effect time measured from the plug's start. It does not change inside
			// the emission loop below, so every batch in one call uses the same rate.
			frame = cur_frame - m_plug.start;
			bool enable;
			enable = m_plug.IsEnable( cur_frame );

			if ( enable && CanEmit() )
			{
				// m_emit_frame counts down to the next emission; a negative value tells how many
				// frames late the pending emissions are.
				m_emit_frame -= elapsed_frame;
				if ( m_emit_frame <= 0 )
				{
					rymMatrix3x3 initial_rot;
					UnityEngine.Quaternion rot;
					UnityEngine.Vector3 initial_pos;
					UnityEngine.Vector3 lossy_scale;
					initial_pos
						= m_plug.transform.position;
					rot = m_plug.transform.rotation;
					initial_rot = new rymMatrix3x3();
					initial_rot.FromQuaternion( ref rot );
					lossy_scale = m_plug.transform.lossyScale;
					// A scale within 1e-6 of one on every axis is flagged by setting x to
					// float.MaxValue, which later skips scaling each spark's drift vector.
					if (
						UnityEngine.Mathf.Abs( 1 - lossy_scale.x )
							< 0.000001f
						&& UnityEngine.Mathf.Abs( 1 - lossy_scale.y )
							< 0.000001f
						&& UnityEngine.Mathf.Abs( 1 - lossy_scale.z )
							< 0.000001f
						)
					{
						lossy_scale.x = float.MaxValue;
					}
					while ( m_emit_frame <= 0 )
					{
						float local_frame;
						float rate;
						local_frame = frame;
						rate = local_frame / m_plug.frame_num;

						for ( int i = 0, ie = 2; ie > 0;
							++i, --ie )
						{
							float life;
							float absolute_emit_frame;
							// Life is 32 frames, plus or minus 8.
							life = 32 + m_rand.GetFloatSymmetry( 8 );
							absolute_emit_frame = -m_emit_frame;
							// A spark whose birth lies further back than its own life would
							// already be dead, so it is not created.
							if ( absolute_emit_frame <= life )
							{
								Ptcl ptcl;
								ptcl = null;
								int x;
								int y;
								x = m_find_x;
								y = m_find_y;
								int j;
								j = 48;
								// j caps the scan at 48 slots, one lap over all blocks from the
								// last free position; on a full pool ptcl stays null and the spark is
								// dropped.
								while ( j > 0 )
								{
									Block block;
									block = m_blocks[y];
									while ( x < 16 )
									{
										if ( block.ptcls[x].frame
											== float.MaxValue )
										{
											ptcl = block.ptcls[x]; // push
											block.use_count += 1;
											++m_active_num;
											m_find_x = x + 1;
											m_find_y = y;
											j = 0;
											break;
										}
										++x;
										--j;
									}
									x = 0;
									if ( ( ++y ) >= m_blocks.Length )
										y = 0;
								}
								// The next search starts at slot 0 of the block after the last one
								// scanned.
								m_find_x = x;
								m_find_y = y;
								if ( ptcl == null )
									continue;
								ptcl.life = life;
								// A negative frame marks a spark born that many frames in the
								// past. On its first update P turns it into a positive age, so the
								// spark catches up on the missed motion.
								ptcl.frame = -absolute_emit_frame;
								// The emitter's position and rotation are copied at birth, so a
								// spark keeps its place if the emitter moves afterwards.
								ptcl.init_pos = initial_pos;
								ptcl.init_rot = initial_rot;
								// fv0 comes from init_rot and the values (0.1, 0.2, 0). P adds it
								// with a growing triangular-number factor, which gives a steadily
								// accelerating drift.
								ptcl.init_rot.GetRotate(
									out ptcl.fv0, 0.1f, 0.2f, 0 );
								if ( lossy_scale.x != float.MaxValue )
								{
									ptcl.fv0.x *= lossy_scale.x;
									ptcl.fv0.y *= lossy_scale.y;
									ptcl.fv0.z *= lossy_scale.z;
								}

								const float sx = 25;
								const float sy = 25;
								float radian;
								float radius;
								// Taking the square root of a uniform value spreads points evenly
								// over the disc area; the disc radius is 3*25 = 75.
								radian = m_rand.GetFloat( UnityEngine.Mathf.PI * 2 );
								radius = rymUtil.FastSqrt( m_rand.GetFloat() );
								ptcl.pos.x = radius * rymSinCos.Sin( radian ) * (3*sx);
								ptcl.pos.y = radius * rymSinCos.Cos( radian ) * (3*sy);
								ptcl.pos.z = 0;
								float spin;
								// A random in-plane spin of up to a full turn either way, stored
								// as rot and turned into the quad's right and up axes in P.
								spin = m_rand.GetFloatSymmetry( UnityEngine.Mathf.PI * 2);
								rymUtil.QuaternionZXY( out ptcl.rot
									, spin
									, 0, 0 );

								// Speed points straight outward from the disc centre. A spark
								// spawned exactly at the centre gets zero speed, since Unity's
								// Normalize yields zero for a near-zero vector.
								ptcl.speed = ptcl.pos;
								ptcl.speed.Normalize();
								float speed_rate;
								float speed_t = rate;
								// Over the first quarter of the effect the outward speed falls
								// linearly from 1.2 to 0.2, then holds at 0.2; speed_t is not used
								// further on the later branch.
								if ( speed_t < 0.25f )
								{
									speed_t *= 4;
									speed_rate = 1.2f - speed_t;
								}
								else
								{
									speed_t -= 0.25f;
									speed_t *= 1.333333f;
									speed_rate = 0.2f;
								}
								ptcl.speed.x *= speed_rate;
								ptcl.speed.y *= speed_rate;
								ptcl.speed.z *= speed_rate;

								float scale;
								float size_var;
								// One shared random offset keeps every spark 10 units taller than
								// it is wide; an offset of -4 gives 36 by 46.
								size_var = m_rand.GetFloatSymmetry( 10 );
								scale = 40 + size_var;
								ptcl.scale_x = scale;
								scale = 50 + size_var;
								ptcl.scale_y = scale;
								// P reads bits 16 and 17 of unique to mirror the sprite
								// horizontally and vertically.
								ptcl.unique = m_rand.GetUIntMax();
								// w0 is the starting speed factor (5 plus or minus 2) and w1 the
								// final one. P blends between them by ratio squared.
								ptcl.w0 = 5 + m_rand.GetFloatSymmetry(2);
								ptcl.w1 = 0;
							}
						}

						float emit_frame;
						float emit_t = rate;
						// The emission interval grows from 1 to 4 frames over the first quarter on
						// a squared curve (rate = 0.125 gives 1 + 3*0.25 = 1.75), then stays at 4.
						if ( emit_t < 0.25f )
						{
							emit_t *= 4;
							emit_t *= emit_t;
							emit_frame = 1 + 3 * emit_t;
						}
						else
						{
							emit_t -= 0.25f;
							emit_t *= 1.333333f;
							emit_frame = 4;
						}
						// Adding at least one frame per step guarantees the while loop ends.
						m_emit_frame += (emit_frame >= 1) ? emit_frame : 1;
					}
				}
			}

			// P runs on every call, even when the plug is disabled or cannot emit, so existing
			// sparks keep aging and get retired.
			P( elapsed_frame );
		}

		void P( float elapsed_frame )
		{
			UnityEngine.Vector3 proj_local_pos;
			UnityEngine.Vector3 proj_local_scale;
			UnityEngine.Vector3 on_pos;
			UnityEngine.Quaternion on_rot;
			UnityEngine.Vector3 pos;
			UnityEngine.Vector3 right;
			UnityEngine.Vector3 up;
			rymMatrix3x3 m;
			bool is_trs_needed;
			is_trs_needed = GetTRS( out on_pos, out on_rot
				, out proj_local_scale
				, out m, out proj_local_pos, out pos, out right );
			bool update_frame;
			update_frame = elapsed_frame > 0;
			UnityEngine.Vector2 uv0;
			UnityEngine.Vector2 uv1;
			UnityEngine.Vector2 uv;
			UnityEngine.Vector2 uv2;
			uv0 = new UnityEngine.Vector2(0,0);
			uv1 = new UnityEngine.Vector2(1,1);
			uv = new UnityEngine.Vector2();
			uv2 = new UnityEngine.Vector2();
			UnityEngine.Color real_color;
			UnityEngine.Color color;
			real_color = m_plug.real_color;
			color = new UnityEngine.Color();
			m_update_color = true;
			color.r = real_color.r;
			color.b = 0;
			color.a = real_color.a;

			UnityEngine.Quaternion rot0;
			rot0 = new UnityEngine.Quaternion();
			UnityEngine.Vector3 scale;
			scale = new UnityEngine.Vector3(1,1,1);
			UnityEngine.Vector2[] uvs;
			UnityEngine.Color[] colors;
			uvs = m_uvs;
			colors = m_colors;
			foreach ( Block block in m_blocks )
			{
				if ( block == null )
					break;

				if ( block.use_count <= 0 )
					continue;
				int left_num;
				left_num = block.use_count;
				// left_num counts the live particles left in the block, so the scan stops once all have
				// been drawn.
				for ( int i = 16-1; i>=0; --i)
				{
					Ptcl p;
					p = block.ptcls[i];
					if ( p.frame == float.MaxValue )
						continue;

					int top;
					// Each slot owns four vertices, so slot i starts at idx_top + 4*i.
					top = block.idx_top + (i<<2);

					float ratio;
					if ( update_frame )
					{
						float e;
						// A negative frame is a late birth from E. Its magnitude becomes both the
						// age and this step's movement time.
						if ( p.frame >= 0 )
						{
							e = elapsed_frame;
							p.frame += e;
						}
						else
						{
							e = -p.frame;
							p.frame = e;
						}
						// The negated comparison retires a NaN frame too. Retiring clears the quad
						// and returns the slot to the free state.
						if ( ! (p.frame <= p.life) )
						{
							ClearVtx( top );
							p.frame = float.MaxValue;
							block.use_count -= 1;
							--m_active_num;
							if ( ( --left_num ) == 0 )
								break;
							continue;
						}
						float age;
						age = p.frame;
						ratio = age / p.life;

						float speed_rate;
						float r = ratio;
						r *= r;
						// The speed factor falls from w0 to w1 along ratio squared. With w0 = 5 at
						// ratio 0.5, that gives 5 - 5*0.25 = 3.75, which scales this step's
						// distance.
						speed_rate = p.w0 + (p.w1 - p.w0)*r;
						e *= speed_rate;
						p.pos.x += p.speed.x * e;
						p.pos.y += p.speed.y * e;
						p.pos.z += p.speed.z * e;
					}
					else
					{
						float age;
						age = p.frame;
						ratio = age / p.life;
					}

					rot0 = p.rot;

					float local_scale;
					float ease = ratio;
					// The ease-out term 0.2*ratio*(2-ratio) shrinks the sprite from 1.2 times its
					// size at birth to 1.0 at death; ratio 0.5 gives 1.2 - 0.15 = 1.05.
					ease = -ease * (ease - 2) * 0.2f;
					local_scale = 1.2f - ease;
					scale.x = p.scale_x * local_scale;
					ease = ratio;
					ease = -ease * (ease - 2) * 0.2f;
					local_scale = 1.2f - ease;
					scale.y = p.scale_y * local_scale;

					float green;
					float fade_t;
					fade_t = ratio;
					// Green starts at 0.502935 of the plug's green and eases out to zero; ratio
					// 0.5 gives fade 0.75 and a factor of about 0.126.
					fade_t = -fade_t * (fade_t-2);
					green = 0.502935f + (-0.502935f) * fade_t;
					color.g = real_color.g * green;

					if ( (p.unique & (1u << 16)) == 0 )
					{
						uv.x = uv1.x;
						uv2.x = uv0.x;
					}
					else
					{
						uv.x = uv0.x;
						uv2.x = uv1.x;
					}
					if ( (p.unique & (1u << 17)) == 0 )
					{
						uv.y = uv1.y;
						uv2.y = uv0.y;
					}
					else
					{
						uv.y = uv0.y;
						uv2.y = uv1.y;
					}
					uint index;
					// The 0.001 margin keeps index at 15 when ratio reaches exactly 1.
					index = (uint)( (4*4-0.001f) * ratio );
					if ( (p.unique & (1u << 16)) == 0 )
					{
						// With the bit clear this yields uv.x = cell.x + 1/4 and uv2.x = cell.x,
						// which is the same cell with its edges swapped. For entry 5 at (1/4, 2/4)
						// the values are 0.5 and 0.25.
						uv.x -= (1.0f-ms_uvs[index].x) - 1.0f/(4);
						uv2.x = uv.x - 1.0f/(4);
					}
					else
					{
						uv.x += ms_uvs[index].x;
						uv2.x = uv.x + 1.0f/(4);
					}
					if ( (p.unique & (1u << 17)) == 0 )
					{
						uv.y -= (1.0f-ms_uvs[index].y) - 1.0f/(4);
						uv2.y = uv.y - 1.0f/(4);
					}
					else
					{
						uv.y += ms_uvs[index].y;
						uv2.y = uv.y + 1.0f/(4);
					}

					if ( is_trs_needed )
					{
						pos.x = p.pos.x * proj_local_scale.x;
						pos.y = p.pos.y * proj_local_scale.y;
						pos.z = p.pos.z * proj_local_scale.z;
					}
					else
					{
						pos = p.pos;
					}
					// The local offset goes through the birth rotation init_rot and is placed at
					// the birth position, so the spark stays where it was emitted.
					p.init_rot.GetRotate( out pos, ref pos );
					pos.x += p.init_pos.x;
					pos.y += p.init_pos.y;
					pos.z += p.init_pos.z;

					float frame = p.frame;
					// With n = frame - 1 the factor is n(n+1)/2, the sum 1 + 2 + ... + n, so at
					// frame 4 the offset is 6 * fv0. Sparks younger than one frame get no drift.
					if ( 1 <= frame )
					{
						--frame;
						float magni;
						magni = 0.5f * frame * ( frame + 1 ); // (1/2)(n)(n+1)
						pos.x += magni * p.fv0.x;
						pos.y += magni * p.fv0.y;
						pos.z += magni * p.fv0.z;
					}

					Rot2Vec( out right, out up, ref rot0 );
					// Vertices are written relative to on_pos from GetTRS.
					pos.x -= on_pos.x;
					pos.y -= on_pos.y;
					pos.z -= on_pos.z;

					float world_scale_x;
					float world_scale_y;
					world_scale_x = scale.x * proj_local_scale.x;
					world_scale_y = scale.y * proj_local_scale.y;
					right.x *= world_scale_x;
					right.y *= world_scale_x;
					right.z *= world_scale_x;
					up.x *= world_scale_y;
					up.y *= world_scale_y;
					up.z *= world_scale_y;
					SetVtxPos( top, ref pos, ref right, ref up );
					SetVtxUV( uvs, top, ref uv, ref uv2 );
					SetVtxColor( colors, top, ref color );
					if ( ( --left_num ) == 0 )
						break;
				}
			}
		}
		#endregion
		#region CLASS
		/// <summary>
		/// One pooled spark; frame holds float.MaxValue while the slot is free.
		/// </summary>
		sealed class Ptcl
		{
			public float frame = float.MaxValue;
			public UnityEngine.Vector3 pos;
			public UnityEngine.Vector3 init_pos;
			public rymMatrix3x3 init_rot;
			public float life;
			public UnityEngine.Vector3 speed;
			public UnityEngine.Quaternion rot;
			public float scale_x;
			public float scale_y;
			public uint unique;

			public UnityEngine.Vector3 fv0;
			public float w0;
			public float w1;
		}

		/// <summary>
		/// Sixteen slots sharing one vertex range from idx_top. use_count lets P skip empty blocks
		/// and stop scanning early.
		/// </summary>
		sealed class Block
		{
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];

			public Block( int idx )
			{
				idx_top = idx;
				for ( int i = 0; i < 16; ++i )
					ptcls[i] = new Ptcl();
			}
		}
		/// <summary>
		/// P stops at the first null entry.
		/// </summary>
		Block[] m_blocks = new Block[1*3];

		#endregion
	}
}
