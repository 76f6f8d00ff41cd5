/*
 * Runs a single spinning glow. E releases one particle and then stops emitting, because
 * m_emit_count reaches one, into a one-block pool of sixteen slots. P ages that particle for a
 * fixed 60 frames while rotating, pulsing, recolouring and fading its quad. The quad is centred on
 * the on_pos frame from GetTRS and takes on_rot into its orientation. Update runs E, which calls
 * P, before it copies m_verts and m_uvs to the mesh.
 */
namespace eel
{
	using rhyme;
	internal class EeL_btl_restart_03p7 : rymFXParticle2Base
	{
		#region CONSTRUCTOR/DESTROY
		public EeL_btl_restart_03p7()
			: base(  7 )
		{
		}
		#endregion
		#region CONSTANT
		#endregion
		#region PUBLIC
		public override void Init()
		{
			m_max_ptcl_num = 4;
			UnityEngine.Vector2[] sprite_uvs;
			sprite_uvs = new UnityEngine.Vector2[]
			{
				new UnityEngine.Vector2(),new UnityEngine.Vector2()
				,new UnityEngine.Vector2(),new UnityEngine.Vector2()
			};
			SetTwoColors( new UnityEngine.Color( 1,1,1,0 ), 1.0f, 2.0f );
			InitMesh( 16, new UnityEngine.Color( 1, 1, 1, 1 )
				* m_plug.real_color, sprite_uvs );
			// A single block starting at vertex 0.
			for ( int i = 0; i < 1; ++i )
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
			frame = cur_frame - m_plug.start;
			bool enable;
			enable = m_plug.IsEnable( cur_frame );

			if ( enable && CanEmit() )
			{
				m_emit_frame -= elapsed_frame;
				if ( m_emit_frame <= 0 )
				{
					UnityEngine.Vector3 initial_pos
						= m_plug.transform.position;
					while ( m_emit_frame <= 0 )
					{
						float local_frame;
						float rate;
						local_frame = frame;
						rate = local_frame / m_plug.frame_num;

						float absolute_emit_frame;
						absolute_emit_frame = -m_emit_frame;
						// A release more than 60 frames late would already be past its lifetime.
						// m_emit_count limits emission to one release.
						if ( absolute_emit_frame <= 60
							&& m_emit_count < 1 )
						{
							++m_emit_count;

							Ptcl ptcl;
							ptcl = null;
							int x;
							int y;
							x = m_find_x;
							y = m_find_y;
							int i;
							i = 16;
							while ( i > 0 )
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
										i = 0;
										break;
									}
									++x;
									--i;
								}
								x = 0;
								if ( ( ++y ) >= m_blocks.Length )
									y = 0;
							}
							m_find_x = x;
							m_find_y = y;
							if ( ptcl == null )
								continue;
							// A negative frame records how late the release is; P turns it into a
							// positive age on the first update.
							ptcl.frame = -absolute_emit_frame;
							ptcl.init_pos = initial_pos;
							// The local position stays at zero, so the quad is centred on the
							// transform that P computes.
							ptcl.pos.x = 0;
							ptcl.pos.y = 0;
							ptcl.pos.z = 0;
						}

						// Each pass advances the countdown by 15 frames, so the while loop ends
						// once enough passes cover the elapsed time.
						m_emit_frame += 15;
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
			// The UV rectangle reaches 32/256 past each edge of the texture.
			uv0 = new UnityEngine.Vector2(-32.0f/256, -32.0f/256);
			uv1 = new UnityEngine.Vector2(1.0f + 32.0f/256, 1.0f + 32.0f/256);
			UnityEngine.Vector2 uv;
			UnityEngine.Vector2 uv2;
			uv = new UnityEngine.Vector2();
			uv2 = new UnityEngine.Vector2();
			UnityEngine.Color real_color;
			UnityEngine.Color color;
			real_color = m_plug.real_color;
			color = new UnityEngine.Color();
			m_update_color = true;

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
						// The lifetime is a fixed 60 frames; the negated test also retires NaN
						// frames.
						if ( ! (p.frame <= 60) )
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
						ratio = age * (1.0f/60);
					}
					else
					{
						float age;
						age = p.frame;
						ratio = age * (1.0f/60);
					}

					float theta;
					// The quad makes two full turns over its life, and the UV rotation below uses
					// the same angle.
					theta = 4*UnityEngine.Mathf.PI * ratio;
					rymUtil.QuaternionZXY( out rot0, theta, 0, 0 );

					float local_scale;
					float local_scale2;
					float scale_t = ratio;
					// Size rises from 1.0 to 1.15 over the first half of the life and returns to
					// 1.0 by the end, on a 112 by 104 base. Ratio 0.25 gives 1.075, or 120.4 wide.
					if ( scale_t < 0.5f )
					{
						scale_t *= 2;
						local_scale = 1.0f + 0.15f*scale_t;
						local_scale2 = 1.0f + 0.15f*scale_t;
					}
					else
					{
						scale_t -= 0.5f;
						scale_t *= 2;
						local_scale = 1.15f + -0.15f*scale_t;
						local_scale2 = 1.15f + -0.15f*scale_t;
					}
					scale.x = 2 * 56 * local_scale;
					scale.y = 2 * 52 * local_scale2;

					float r;
					float g;
					float b;
					float color_t = ratio;
					// Over the first 30% of the life, red holds while green and blue drop to 0.503
					// and 0.127. Afterwards red falls to 0, green falls to 0 and blue climbs back
					// to 1. At ratio 0.65, color_t is 0.5, giving about 0.5, 0.25 and 0.56.
					if ( color_t < 0.30f )
					{
						color_t *= 3.333333f;
						r = 1;
						g = 1.0f + (-0.497065f)*color_t;
						b = 1.0f + (-0.872798f)*color_t;
					}
					else
					{
						color_t -= 0.30f;
						color_t *= 1.428571f;
						r = 1.0f - color_t;
						g = 0.502935f + (-0.502935f)*color_t;
						b = 0.127202f + 0.872798f*color_t;
					}
					color.r = real_color.r * r;
					color.g = real_color.g * g;
					color.b = real_color.b * b;

					float alpha;
					float alpha_t = ratio;
					// Fully opaque for the first half, then alpha falls linearly to zero at the
					// end of life.
					if ( alpha_t < 0.5f )
					{
						alpha_t *= 2;
						alpha = 1.0f;
					}
					else
					{
						alpha_t -= 0.5f;
						alpha_t *= 2;
						alpha = 1.0f - alpha_t;
					}
					color.a = real_color.a * alpha;

					uv.x = uv0.x;
					uv2.x = uv1.x;
					uv.y = uv0.y;
					uv2.y = uv1.y;

					if ( is_trs_needed )
					{
						pos.x = p.pos.x * proj_local_scale.x;
						pos.y = p.pos.y * proj_local_scale.y;
						pos.z = p.pos.z * proj_local_scale.z;
						m.GetRotate(
							out pos, ref pos );
					}
					else
					{
						pos = p.pos;
						m.GetRotate(
							out pos, ref pos );
					}
					// rot0 is combined with on_rot, so the quad's orientation includes the
					// transform's rotation.
					rymUtil.QuaternionMul( ref rot0, ref on_rot );
					pos.x += on_pos.x;
					pos.y += on_pos.y;
					pos.z += on_pos.z;
					Rot2Vec( out right, out up, ref rot0 );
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
					float rd;
					rd = -4 * UnityEngine.Mathf.PI * ratio;
					// rd is negated again here, so the UV rotation angle is +4π times ratio.
					SetVtxUVRot( uvs, top, -rd, ref uv, ref uv2 );
					SetVtxColor( colors, top, ref color );
					if ( ( --left_num ) == 0 )
						break;
				}
			}
		}
		#endregion
		#region CLASS
		/// <summary>
		/// A slot is free while frame is float.MaxValue.
		/// </summary>
		sealed class Ptcl
		{
			public float frame = float.MaxValue;
			public UnityEngine.Vector3 pos;
			public UnityEngine.Vector3 init_pos;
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
		/// <summary>
		/// A single block; P stops at the first null entry.
		/// </summary>
		Block[] m_blocks = new Block[1];

		#endregion
	}
}
