namespace eel
{
	using rhyme;
	/// <summary>
	/// Sprite-sheet spark burst: up to 48 particles held in three blocks of 16, each particle
	/// owning four mesh vertices.
	/// </summary>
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
		/// Lower-left corners of a 4x4 sprite sheet, read left to right and top row first, so index
		/// 0 is the first frame and 15 the last.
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
			// Each block owns 16 quads of 4 vertices, so block i starts at vertex i*64 and three
			// blocks cover the 48 quads.
			for ( int i = 0; i < 3; ++i )
				m_blocks[i] = new Block( i * (4*16) );
		}
		public override void Update( UnityEngine.Camera camera, float elapsed_frame )
		{
			// The mesh arrays are pushed only after E has emitted and moved particles, so each
			// frame shows this frame's positions.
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
			frame = cur_frame - m_plug.start;
			bool enable;
			enable = m_plug.IsEnable( cur_frame );

			if ( enable && CanEmit() )
			{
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
					// A scale within 1e-6 of one is marked with float.MaxValue in x, so scaling of
					// the per-particle velocity is skipped.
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
					// Several emissions can fall due in one long frame; each runs at a negative
					// m_emit_frame, which sets how far into its life a particle starts.
					while ( m_emit_frame <= 0 )
					{
						float local_frame;
						float d;
						local_frame = frame;
						d = local_frame / m_plug.frame_num;

						// Two sparks per emission step.
						for ( int i = 0, ie = 2; ie > 0;
							++i, --ie )
						{
							float life;
							float absolute_emit_frame;
							life = 32 + m_rand.GetFloatSymmetry( 8 );
							absolute_emit_frame = -m_emit_frame;
							// A spark whose late start already exceeds its life would be dead on
							// arrival, so it is not created.
							if ( absolute_emit_frame <= life )
							{
								Ptcl f;
								f = null;
								int x;
								int y;
								x = m_find_x;
								y = m_find_y;
								int j;
								j = 48;
								// j caps the scan at 48 slots, one lap over all blocks from the
								// last free position; on a full pool f stays null and the spark is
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
											f = block.ptcls[x]; // push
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
								m_find_x = x;
								m_find_y = y;
								if ( f == null )
									continue;
								f.life = life;
								// A negative frame marks a late start; P turns it into that many
								// frames already elapsed on first update.
								f.frame = -absolute_emit_frame;
								f.init_pos = initial_pos;
								f.init_rot = initial_rot;
								f.init_rot.GetRotate(
									out f.fv0, 0.1f, 0.2f, 0 );
								if ( lossy_scale.x != float.MaxValue )
								{
									f.fv0.x *= lossy_scale.x;
									f.fv0.y *= lossy_scale.y;
									f.fv0.z *= lossy_scale.z;
								}

								const float sx = 25;
								const float sy = 25;
								float f2_rot0;
								float f1;
								f2_rot0 = m_rand.GetFloat( UnityEngine.Mathf.PI * 2 );
								// The square root of a uniform value spreads start positions
								// evenly over a disc of radius 75 instead of bunching at the
								// centre.
								f1 = rymUtil.FastSqrt( m_rand.GetFloat() );
								f.pos.x = f1 * rymSinCos.Sin( f2_rot0 ) * (3*sx);
								f.pos.y = f1 * rymSinCos.Cos( f2_rot0 ) * (3*sy);
								f.pos.z = 0;
								float f2_rot;
								f2_rot = m_rand.GetFloatSymmetry( UnityEngine.Mathf.PI * 2);
								rymUtil.QuaternionZXY( out f.rot
									, f2_rot
									, 0, 0 );

								f.speed = f.pos;
								f.speed.Normalize();
								float speed_rate;
								float f3 = d;
								// Over the first quarter of the effect the outward speed falls
								// linearly from 1.2 to 0.2, then holds at 0.2; f3 is not used
								// further on the later branch.
								if ( f3 < 0.25f )
								{
									f3 *= 4;
									speed_rate = 1.2f - f3;
								}
								else
								{
									f3 -= 0.25f;
									f3 *= 1.333333f;
									speed_rate = 0.2f;
								}
								f.speed.x *= speed_rate;
								f.speed.y *= speed_rate;
								f.speed.z *= speed_rate;

								float rate;
								float fa;
								fa = m_rand.GetFloatSymmetry( 10 );
								rate = 40 + fa;
								f.scale_x = rate;
								rate = 50 + fa;
								f.scale_y = rate;
								f.unique = m_rand.GetUIntMax();
								f.w0 = 5 + m_rand.GetFloatSymmetry(2);
								f.w1 = 0;
							}
						}

						float emit_frame;
						float f4 = d;
						// The emission interval grows from 1 to 4 frames over the first quarter on
						// a squared curve (d = 0.125 gives 1 + 3*0.25 = 1.75), then stays at 4.
						if ( f4 < 0.25f )
						{
							f4 *= 4;
							f4 *= f4;
							emit_frame = 1 + 3 * f4;
						}
						else
						{
							f4 -= 0.25f;
							f4 *= 1.333333f;
							emit_frame = 4;
						}
						// The interval is held at one frame or more, so this loop always ends.
						m_emit_frame += (emit_frame >= 1) ? emit_frame : 1;
					}
				}
			}

			P( elapsed_frame );
		}

		void P( float elapsed_frame )
		{
			UnityEngine.Vector3 proj_local_pos;
			UnityEngine.Vector3 proj_local_scale;
			UnityEngine.Vector3 on_pos;
			UnityEngine.Quaternion on_rot;
			UnityEngine.Vector3 vec0;
			UnityEngine.Vector3 vec1;
			UnityEngine.Vector3 vec2;
			rymMatrix3x3 m;
			bool is_trs_needed;
			is_trs_needed = GetTRS( out on_pos, out on_rot
				, out proj_local_scale
				, out m, out proj_local_pos, out vec0, out vec1 );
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
			UnityEngine.Color color0;
			UnityEngine.Color color;
			color0 = m_plug.real_color;
			color = new UnityEngine.Color();
			m_update_color = true;
			color.r = color0.r;
			color.b = 0;
			color.a = color0.a;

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
				int u;
				u = block.use_count;
				// u counts the live particles left in the block, so the scan stops once all have
				// been drawn.
				for ( int i = 16-1; i>=0; --i)
				{
					Ptcl p;
					p = block.ptcls[i];
					if ( p.frame == float.MaxValue )
						continue;

					int top;
					top = block.idx_top + (i<<2);

					float ratio;
					if ( update_frame )
					{
						float e;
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
						// The negated test also retires a particle whose frame became NaN.
						if ( ! (p.frame <= p.life) )
						{
							ClearVtx( top );
							p.frame = float.MaxValue;
							block.use_count -= 1;
							--m_active_num;
							if ( ( --u ) == 0 )
								break;
							continue;
						}
						float o;
						o = p.frame;
						ratio = o / p.life;

						float f;
						float r = ratio;
						r *= r;
						// The speed multiplier eases from w0 to w1 on ratio squared, so motion
						// slows quickly near the end of life.
						f = p.w0 + (p.w1 - p.w0)*r;
						e *= f;
						p.pos.x += p.speed.x * e;
						p.pos.y += p.speed.y * e;
						p.pos.z += p.speed.z * e;
					}
					else
					{
						float o;
						o = p.frame;
						ratio = o / p.life;
					}

					rot0 = p.rot;

					float local_scale;
					float r2 = ratio;
					// The quad shrinks from 1.2x to 1.0x of its base size on an ease-out curve:
					// ratio 0.5 gives 1.2 - 0.15 = 1.05.
					r2 = -r2 * (r2 - 2) * 0.2f;
					local_scale = 1.2f - r2;
					scale.x = p.scale_x * local_scale;
					r2 = ratio;
					r2 = -r2 * (r2 - 2) * 0.2f;
					local_scale = 1.2f - r2;
					scale.y = p.scale_y * local_scale;

					float alpha;
					float r3;
					r3 = ratio;
					r3 = -r3 * (r3-2);
					// Green eases from about half of the plug colour down to zero by end of life;
					// red and alpha follow the plug, blue stays zero.
					alpha = 0.502935f + (-0.502935f) * r3;
					color.g = color0.g * alpha;

					// Bits 16 and 17 of the random value mirror the sprite horizontally and
					// vertically per particle.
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
					// Life ratio picks one of the 16 frames; the 0.001 margin keeps ratio 1.0 at
					// index 15 instead of 16.
					index = (uint)( (4*4-0.001f) * ratio );
					if ( (p.unique & (1u << 16)) == 0 )
					{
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
						vec0.x = p.pos.x * proj_local_scale.x;
						vec0.y = p.pos.y * proj_local_scale.y;
						vec0.z = p.pos.z * proj_local_scale.z;
					}
					else
					{
						vec0 = p.pos;
					}
					p.init_rot.GetRotate( out vec0, ref vec0 );
					vec0.x += p.init_pos.x;
					vec0.y += p.init_pos.y;
					vec0.z += p.init_pos.z;

					float frame = p.frame;
					if ( 1 <= frame )
					{
						--frame;
						float magni;
						// The offset along fv0 adds triangular numbers, 0, 1, 3, 6 and so on,
						// which acts like a constant acceleration per frame.
						magni = 0.5f * frame * ( frame + 1 ); // (1/2)(n)(n+1)
						vec0.x += magni * p.fv0.x;
						vec0.y += magni * p.fv0.y;
						vec0.z += magni * p.fv0.z;
					}

					Rot2Vec( out vec1, out vec2, ref rot0 );
					vec0.x -= on_pos.x;
					vec0.y -= on_pos.y;
					vec0.z -= on_pos.z;

					float world_scale_x;
					float world_scale_y;
					world_scale_x = scale.x * proj_local_scale.x;
					world_scale_y = scale.y * proj_local_scale.y;
					vec1.x *= world_scale_x;
					vec1.y *= world_scale_x;
					vec1.z *= world_scale_x;
					vec2.x *= world_scale_y;
					vec2.y *= world_scale_y;
					vec2.z *= world_scale_y;
					SetVtxPos( top, ref vec0, ref vec1, ref vec2 );
					SetVtxUV( uvs, top, ref uv, ref uv2 );
					SetVtxColor( colors, top, ref color );
					if ( ( --u ) == 0 )
						break;
				}
			}
		}
		#endregion
		#region CLASS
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
		Block[] m_blocks = new Block[1*3];

		#endregion
	}
}
