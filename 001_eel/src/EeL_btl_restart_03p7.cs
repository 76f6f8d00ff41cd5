namespace eel
{
	using rhyme;
	/// <summary>
	/// A single ring that spins, pulses and shifts colour over 60 frames; at most one is ever
	/// emitted.
	/// </summary>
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
						float d;
						local_frame = frame;
						d = local_frame / m_plug.frame_num;

						float absolute_emit_frame;
						absolute_emit_frame = -m_emit_frame;
						// m_emit_count limits emission to one ring for the whole effect, even
						// though the timer rearms every 15 frames.
						if ( absolute_emit_frame <= 60
							&& m_emit_count < 1 )
						{
							++m_emit_count;

							Ptcl f;
							f = null;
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
										f = block.ptcls[x]; // push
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
							if ( f == null )
								continue;
							f.frame = -absolute_emit_frame;
							f.init_pos = initial_pos;
							f.pos.x = 0;
							f.pos.y = 0;
							f.pos.z = 0;
						}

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
			// The UV rectangle reaches 32/256 past each edge so the texture corners stay outside
			// the quad while it rotates.
			uv0 = new UnityEngine.Vector2(-32.0f/256, -32.0f/256);
			uv1 = new UnityEngine.Vector2(1.0f + 32.0f/256, 1.0f + 32.0f/256);
			UnityEngine.Vector2 uv;
			UnityEngine.Vector2 uv2;
			uv = new UnityEngine.Vector2();
			uv2 = new UnityEngine.Vector2();
			UnityEngine.Color color0;
			UnityEngine.Color color;
			color0 = m_plug.real_color;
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
				int u;
				u = block.use_count;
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
						// Lifetime is fixed at 60 frames, so ratio runs from 0 to 1 over that
						// span.
						if ( ! (p.frame <= 60) )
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
						ratio = o * (1.0f/60);
					}
					else
					{
						float o;
						o = p.frame;
						ratio = o * (1.0f/60);
					}

					float theta;
					float t = ratio;
					// Two full turns over the lifetime.
					theta = 4*UnityEngine.Mathf.PI * t;
					rymUtil.QuaternionZXY( out rot0, theta, 0, 0 );

					float local_scale;
					float local_scale2;
					float a0 = ratio;
					// Size rises 15% by mid-life and falls back, peaking at 112 by 104 units.
					if ( a0 < 0.5f )
					{
						a0 *= 2;
						local_scale = 1.0f + 0.15f*a0;
						local_scale2 = 1.0f + 0.15f*a0;
					}
					else
					{
						a0 -= 0.5f;
						a0 *= 2;
						local_scale = 1.15f + -0.15f*a0;
						local_scale2 = 1.15f + -0.15f*a0;
					}
					scale.x = 2 * 56 * local_scale;
					scale.y = 2 * 52 * local_scale2;

					float r;
					float g;
					float b;
					float a1 = ratio;
					// Colour keeps full red while green and blue fall over the first 30% of life;
					// then red fades out, green reaches zero and blue climbs back to full.
					if ( a1 < 0.30f )
					{
						a1 *= 3.333333f;
						r = 1;
						g = 1.0f + (-0.497065f)*a1;
						b = 1.0f + (-0.872798f)*a1;
					}
					else
					{
						a1 -= 0.30f;
						a1 *= 1.428571f;
						r = 1.0f - a1;
						g = 0.502935f + (-0.502935f)*a1;
						b = 0.127202f + 0.872798f*a1;
					}
					color.r = color0.r * r;
					color.g = color0.g * g;
					color.b = color0.b * b;

					float alpha;
					float a2 = ratio;
					// Opaque for the first half, then fading linearly to transparent.
					if ( a2 < 0.5f )
					{
						a2 *= 2;
						alpha = 1.0f;
					}
					else
					{
						a2 -= 0.5f;
						a2 *= 2;
						alpha = 1.0f - a2;
					}
					color.a = color0.a * alpha;

					uv.x = uv0.x;
					uv2.x = uv1.x;
					uv.y = uv0.y;
					uv2.y = uv1.y;

					if ( is_trs_needed )
					{
						vec0.x = p.pos.x * proj_local_scale.x;
						vec0.y = p.pos.y * proj_local_scale.y;
						vec0.z = p.pos.z * proj_local_scale.z;
						m.GetRotate(
							out vec0, ref vec0 );
					}
					else
					{
						vec0 = p.pos;
						m.GetRotate(
							out vec0, ref vec0 );
					}
					rymUtil.QuaternionMul( ref rot0, ref on_rot );
					vec0.x += on_pos.x;
					vec0.y += on_pos.y;
					vec0.z += on_pos.z;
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
					float rd;
					float d = ratio;
					rd = -4 * UnityEngine.Mathf.PI * d;
					// The texture turns opposite to the quad, by the same angle.
					SetVtxUVRot( uvs, top, -rd, ref uv, ref uv2 );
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
		Block[] m_blocks = new Block[1];

		#endregion
	}
}
