/*
 * Animates up to 16 billboard quads in one mesh block, emitting one every 8 frames while the plug
 * is enabled and emission is allowed. Each particle is retired after 16 frames of age. At
 * emission, _Update claims a free slot and fixes the quad's base length and width from how far the
 * current frame is through the plug's span, plus one random offset. Update_Each ages each live
 * particle, reshapes its quad over its life, ramps its color through three linear segments and
 * writes its vertices. Update assigns only vertices to the mesh, since the UV corners given to
 * InitMesh are never rewritten.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	#region Particle Main

    class EeL_btl_skill_atkup_01p0 : rymFXParticle2Base
	{
		const float	inf_frame = float.MaxValue;
		const int	ptcl_num_per_block = 16;
		const int	mesh_block_num = 1;
		const int	vtx_num_per_ptcl = 4;
		const int	vtx_num_per_block = ptcl_num_per_block * vtx_num_per_ptcl;
		const float	anim_len = 16.0f;
		const float	emit_delay_frame = 8.0f;

		/// <summary>
		/// scale_x and scale_y are the base quad size chosen at emission; frame follows the same
		/// rule as elsewhere: negative when fresh, the age while live, inf_frame when free.
		/// </summary>
		class Ptcl
		{
			public Vector3	pos;
			public Vector3	init_pos;
			public float	scale_x;
			public float	scale_y;
			public float	frame = inf_frame;
		};

		class Block
		{
			public int			use_count;
			public int			idx_top;
			public Ptcl []	ptcls = new Ptcl[ptcl_num_per_block];

			public Block( int idx )
			{
				idx_top = idx;
				for ( int i=0; i<ptcl_num_per_block; i++ )
				{
					ptcls[i] = new Ptcl();
				}
			}
		}
		private Block []	m_blocks = new Block[mesh_block_num];

		/// <summary>
		/// Passes 0 to the base constructor, the same index the atkup_01 factory uses for this
		/// class.
		/// </summary>
		public EeL_btl_skill_atkup_01p0() : base(0)
		{ 
		}
		
		public override void Init()
		{
			m_max_ptcl_num = 2;
			// Each quad maps the full 0 to 1 texture square, and these UVs are not changed later.
			Vector2 [] uvs = new Vector2[]{
				new Vector2(0,0),
				new Vector2(1,0),
				new Vector2(0,1),
				new Vector2(1,1),
			};
			InitMesh( ptcl_num_per_block, new Color( 1,1,1,1 ) * m_plug.real_color, uvs );

			for ( int i=0; i<mesh_block_num; i++ )
			{
				m_blocks[i] = new Block( i * vtx_num_per_block );
			}		
		}
		
		public override void Update( Camera camera, float elapsed_frame )
		{
			_Update( elapsed_frame, m_fx.GetCurFrame(), true );
			m_mesh.vertices = m_verts;
		}

		#region Update

		// -----------------------------------------------------------------------------------
		void _Update( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			float	now_frame = cur_frame - m_plug.start;
			bool	enable = m_plug.IsEnable( cur_frame );
			// Emit
			if ( enable && CanEmit() )
			{
				m_emit_frame -= elapsed_frame;
				if ( m_emit_frame <= 0 )
				{
					Vector3				emit_pos = m_plug.transform.position;

					// Emits once for each emit_delay_frame interval the timer has run past.
					// Example: a timer of 2 with elapsed 12 gives -10, so particles are emitted 10
					// and 2 frames late, and the timer ends at 6.
					for ( ; m_emit_frame <= 0; m_emit_frame += emit_delay_frame )
					{
						float	loop_neo_frame = now_frame;
						// Progress through the plug's frame span, for example 0.5 halfway through,
						// used only to size new particles.
						float	loop_frame = loop_neo_frame / m_plug.frame_num;
						float	frame = -m_emit_frame;

						if ( frame <= anim_len )
						{
							Ptcl	ptcl = null;
							int		idx = m_find_x;
							int		bi = m_find_y;
							int		rest = ptcl_num_per_block * mesh_block_num;
							while ( rest > 0 )
							{
								Block block = m_blocks[bi];
								for ( ; idx<ptcl_num_per_block; idx++ )
								{
									if ( block.ptcls[idx].frame == inf_frame )
									{
										ptcl = block.ptcls[idx];
										block.use_count ++;
										m_active_num ++;
										m_find_x = idx+1;
										m_find_y = bi;
										rest = 0;
										break;
									}
									rest --;
								}
								idx = 0;
								bi ++;
								if ( bi >= mesh_block_num ) bi = 0;
							}
							// Both search cursors end at slot 0 of block 0 here, because idx is
							// reset and bi wraps within the single block.
							m_find_x = idx;
							m_find_y = bi;
							if ( ptcl == null ) continue;
							ptcl.frame = -frame;
							ptcl.init_pos = emit_pos;
							ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
					        {
						        float	len, wid;
						        {
						            // Squared progress t. The random amplitude 0.1 times (1 - t)
						            // and the same random value are added to both sizes. Example:
						            // halfway through, t is 0.25, so length is 1.625 and width is
						            // 5.0 before the shared random offset, whose argument is
						            // 0.075.
						            float	tmp  = loop_frame;
						                    tmp *= tmp;
						            float	nnn = m_rand.GetFloatSymmetry( 0.1f + (-0.1f) * tmp );
						            len = 2.0f + (-1.5f) * tmp + nnn;
						            wid = 6.0f + (-4.0f) * tmp + nnn;
						        }
						        ptcl.scale_x = len;
						        ptcl.scale_y = wid;
					        }		
						}
					}
				}
			}
			Update_Each( elapsed_frame );
		}
		#endregion // Update

		#region Update_Each
		// -----------------------------------------------------------------------------------
		void Update_Each( float elapsed_frame )
		{
			Vector3		uScale,pScale,pos,front,half;
			Quaternion	cam_rot;
			rymMatrix3x3	cam_mtx;
			bool		par = GetTRS( out uScale, out cam_rot, out pScale, out cam_mtx, out pos, out front, out half );
			bool		acc = elapsed_frame > 0;
			Color		tColor = m_plug.real_color;
			Color		color = new Color();
			m_update_color = true;
			color.a = tColor.a;

			Vector3	flipbbx, flipbby;
			// Quaternion (1,0,0,0) is a half turn about the x axis, and Rot2VecBBY turns it into
			// the edge vectors.
			Quaternion	view = new Quaternion( 1,0,0,-0.0f );
			Rot2VecBBY( out flipbbx, out flipbby, ref view, ref uScale );
			Vector3	scale2 = new Vector3( 1,1,1 );

			Vector2[]	uvs = m_uvs;
			Color[]		cols = m_colors;

			// バルット
			foreach ( Block block in m_blocks )
			{
				if ( block == null ) break;
				if ( block.use_count <= 0 ) continue;
				{
					int		remain = block.use_count;
					for ( int j=(ptcl_num_per_block-1); j>=0; j-- )
					{
						Ptcl	ptcl = block.ptcls[j];
						if ( ptcl.frame == inf_frame ) continue;
						{
							int bi		= block.idx_top + ( j * vtx_num_per_ptcl );
							float	max_frame = anim_len;

							// パーティクルのフレーム経過
							float	frame;
							float	loop_frame;
							if ( acc )
							{
								if ( ptcl.frame >= 0 )
								{
									frame = elapsed_frame;
									ptcl.frame += frame;
								}
								else
								{
									frame = -ptcl.frame;
									ptcl.frame = frame;
								}
								// Once age exceeds 16 the slot is freed and its vertices cleared;
								// if that was the last live particle in the block, the walk stops.
								if ( ptcl.frame > max_frame )
								{
									ClearVtx( bi );
									ptcl.frame = inf_frame;
									block.use_count --;
									m_active_num --;
									remain --;
									if ( remain == 0 ) break;
									continue;
								}
								loop_frame = ptcl.frame;
								// Normalized age in the range 0 to 1 over the 16-frame life.
								frame = loop_frame / max_frame;
							}
							else
							{
								loop_frame = ptcl.frame;
								frame = loop_frame / max_frame;
							}

							front = flipbbx;
							half = flipbby;

							{
								{
									// With the squared age, the quad narrows from 1.0 to 0.1 of
									// scale_x and grows from 0.5 to 2.0 of scale_y. Example: at
									// age 8 the factor is 0.25, so the scales are 0.775 and 0.875.
									float tmp = frame;
									tmp *= tmp;
									scale2.x = 1.0f + (-0.9f) * tmp;
									scale2.y = 0.5f + ( 1.5f) * tmp;
								}
								{
									scale2.x = ptcl.scale_x * scale2.x;
									scale2.y = ptcl.scale_y * scale2.y;
								}
							}
							{
								// Rises from black to (0.127202, 0.502935, 0.753425) by frame 0.2,
								// falls to (0, 0.127202, 0.502935) by 0.5, then reaches 0 in every
								// channel at frame 1; the segments meet exactly at both
								// breakpoints.
								if ( frame < 0.2f )
								{
									frame *= 5.0f;
									color.r = tColor.r * (0.127202f * frame);
									color.g = tColor.g * (0.502935f * frame);
									color.b = tColor.b * (0.753425f * frame);
								}
								else if ( frame < 0.5f )
								{
									frame = (frame - 0.2f) * (1.0f / 0.3f);
									color.r = tColor.r * (0.127202f + (-0.127202f) * frame);
									color.g = tColor.g * (0.502935f + (-0.375733f) * frame);
									color.b = tColor.b * (0.753425f + (-0.250490f) * frame);
								}
								else
								{
									frame = (frame - 0.5f) * (1.0f / 0.5f);
									color.r = tColor.r * (0);
									color.g = tColor.g * (0.127202f + (-0.127202f) * frame);
									color.b = tColor.b * (0.502935f + (-0.502935f) * frame);
								}
							}
							{
								if ( par )
								{
									pos.x = ptcl.pos.x * pScale.x;
									pos.y = ptcl.pos.y * pScale.y;
									pos.z = ptcl.pos.z * pScale.z;
								}
								else
								{
									pos = ptcl.pos;
								}

								// The offset and both edge vectors are rotated by the camera
								// matrix from GetTRS before scaling.
								cam_mtx.GetRotate( out pos, ref pos );
								Rot2Vec( ref front, ref half, ref cam_mtx );

								pos.x += uScale.x;
								pos.y += uScale.y;
								pos.z += uScale.z;

								pos.x -= uScale.x;
								pos.y -= uScale.y;
								pos.z -= uScale.z;

								{
									float	add = scale2.x * pScale.x;
									front.x *= add;
									front.y *= add;
									front.z *= add;

									add = scale2.y * pScale.y;
									// Moves the quad back along the height vector by 0.6 of its
									// scaled height, using half before it is scaled. Example: add
									// 2 shifts pos by -1.2 times the unscaled half.
									pos.x += half.x * (-0.6f * add);
									pos.y += half.y * (-0.6f * add);
									pos.z += half.z * (-0.6f * add);
									half.x  *= add;
									half.y  *= add;
									half.z  *= add;
								}
							}
							SetVtxPos( bi, ref pos, ref front, ref half );
							SetVtxColor( cols, bi, ref color );

							remain --;
							if ( remain == 0 ) break;
						}
					}
				}
			}
		}
		#endregion // Update_Each
    }
	#endregion // Particle Main
}
