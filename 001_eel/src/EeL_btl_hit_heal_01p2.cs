/*
 * Emits and draws quads oriented from the camera rotation that shrink while they brighten and then
 * fade. One spawns every ten frames while the plug is enabled, and each lives fifteen frames. Emit
 * claims a free slot from a sixteen-slot pool and stores a random uint in it. Update2 ages each
 * live particle, frees it past LIFE_FRAME, and writes its quad's position, size, colour and UVs.
 * Bits 16 and 17 of the random value fix the quad's horizontal and vertical mirroring. Update then
 * copies both vertices and UVs into the mesh.
 */
using UnityEngine;
using rhyme;
namespace eel
{
	class EeL_btl_hit_heal_01p2 : rymFXParticle2Base
	{
		private const int	BLOCK_NUM		= 1;
		private const int	BLOCK_PTCL_NUM	= 16;
		private const int	MAX_BLOCK_PTCL	= BLOCK_PTCL_NUM * 4;
		/// <summary>
		/// Lifetime in frames; also the lateness limit for spawning and the divisor for norm_frame.
		/// </summary>
		private const float	LIFE_FRAME		= 15;

		private class Ptcl
		{
			public float frame = rymFXManager.INVALID_FRAME;
			public Vector3	pos;
			public Vector3	init_pos;
			/// <summary>
			/// Random bits drawn at emission; Update2 reads bits 16 and 17 to pick the texture
			/// mirroring, which stays fixed for the particle's whole life.
			/// </summary>
			public uint unique;
		}

		private class Block
		{
			public int use_count = 0;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[BLOCK_PTCL_NUM];

			public Block( int idx )
			{
				idx_top = idx;
				for( int i=0;i<BLOCK_PTCL_NUM;i++ )
				{
					ptcls[ i ] = new Ptcl();
				}
			}
		}
		private Block[]	m_blocks	= new Block[ BLOCK_NUM ];

		//============================================================================
		public	EeL_btl_hit_heal_01p2() : base( 2 ) { }

		//----------------------------------------------------------------------------
		public	override void Init()
		{
			const int MAX_PTCL		= 1;
			m_max_ptcl_num			= MAX_PTCL;
			// UVs start all zero; Update2 writes each live quad's UVs on every pass, and Update
			// uploads m_uvs with the vertices.
			Vector2[] uvs			= new Vector2[]
				{
					new Vector2(),
					new Vector2(),
					new Vector2(),
					new Vector2(),
				};
			InitMesh( BLOCK_NUM * BLOCK_PTCL_NUM, new Color( 1, 1, 1, 1 ) * m_plug.real_color, uvs );
			for( int i=0;i<BLOCK_NUM;i++ )
			{
				m_blocks[ i ]	= new Block( i * MAX_BLOCK_PTCL );
			}
		}

        //----------------------------------------------------------------------------
        public	override void Update( Camera camera, float elapsed_frame )
		{
			Emit( elapsed_frame, m_fx.GetCurFrame(), true );
			m_mesh.vertices	= m_verts;
			m_mesh.uv		= m_uvs;
		}

		//----------------------------------------------------------------------------
		void Emit( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			float count	= cur_frame - m_plug.start;
			bool plug_enable	= m_plug.IsEnable( cur_frame );

			//------------------------------------------------------------------------
			//!< パーティクル生成
			//------------------------------------------------------------------------
			if( plug_enable && CanEmit() )
			{
				m_emit_frame	-= elapsed_frame;
				if( m_emit_frame <= 0 )
				{
					Vector3		init_pos	= m_plug.transform.position;

					// Same countdown scheme as the other passes, with one spawn per ten frames of
					// accumulated time.
					for( ; m_emit_frame <= 0; m_emit_frame += 10 )
					{
						float local_frame		= count;
						float ratio				= local_frame / m_plug.frame_num;

						float emit_cur_frame	= -m_emit_frame;
						if( emit_cur_frame <= 15 )
						{
							Ptcl ptcl		= null;
							int find_x		= m_find_x;
							int find_y		= m_find_y;

							for( int rest=BLOCK_NUM*BLOCK_PTCL_NUM;rest>0; )
							{
								Block block			= m_blocks[ find_y ];
								for( ;find_x<BLOCK_PTCL_NUM; ++find_x, --rest )
								{
									if( block.ptcls[ find_x ].frame == rymFXManager.INVALID_FRAME )
									{
										ptcl	= block.ptcls[ find_x ];
										block.use_count++;
										m_active_num++;

										m_find_x	= find_x+1;
										m_find_y	= find_y;
										rest		= 0;
										break;
									}
								}
								find_x			= 0;
								if( ++find_y >= BLOCK_NUM ) { find_y	= 0; }
							}
							
							m_find_x				= find_x;
							m_find_y				= find_y;

							if( ptcl == null ) { continue; }
							// A negative frame marks a fresh particle; its first update turns this
							// lateness into its age.
							ptcl.frame 			= -emit_cur_frame;
							ptcl.init_pos		= init_pos;
							ptcl.pos.x			=
							ptcl.pos.y			=
							ptcl.pos.z			= 0;
							ptcl.unique			= m_rand.GetUIntMax();
						}
					}
				}
			}

			//------------------------------------------------------------------------
			//!< パーティクル更新
			//------------------------------------------------------------------------
			Update2( elapsed_frame );
		}

        //----------------------------------------------------------------------------
        //!< 全体更新
        //----------------------------------------------------------------------------
        void Update2( float elapsed_frame )
		{
			//-----------------------------------------------------
			//!< 座標変換に必要な情報の算出
			//-----------------------------------------------------
			Vector3		global_pos;
			Vector3		local_scale;
			Quaternion	qt;
			rymMatrix3x3	inverse_mtx;
			Vector3		ewx;
			Vector3		ewy;
			Vector3		ewz;
			bool		skip_local	= GetTRS( out global_pos, out qt,
												out local_scale, out inverse_mtx,
												out ewx, out ewy, out ewz );

			//----------------------------------------------------
			//!< 存在位置更新
			//----------------------------------------------------
			bool		update_posture	= elapsed_frame > 0;

			//-----------------------------------------------------
			//!< 色決定
			//-----------------------------------------------------
			Vector2		uv1			= new Vector2( 0, 0 );
			Vector2		uv2			= new Vector2( 1, 1 );
			Vector2		vec_uv1;
			Vector2		vec_uv2;
			var plug_color	= m_plug.real_color;
			var color		= new Color();
			m_update_color	= true;
			color.a			= plug_color.a;

			//------------------------------------------------------------------------
			//!< カメラ考慮してパーティクル回転
			//------------------------------------------------------------------------
			Vector3	rotz,rotx;
			// Multiplying by the identity quaternion leaves the camera rotation unchanged; Rot2Vec
			// derives the two edge directions shared by every quad from it.
			Quaternion qt2		= rymFXObject._cam_rot * new Quaternion( 0, 0, 0, 1 );
			Rot2Vec( out rotx, out rotz, ref qt2 );
			var scale			= new Vector3( 1, 1, 1 );

			Vector2[]	uvs		= m_uvs;
			var	colors	= m_colors;
			foreach( var block in m_blocks )
			{
				if( block == null ) break;
				
				//----------------------------------------------------------------------
				//!< アクティブのみ処理
				//----------------------------------------------------------------------
				int	bp_use_count	= block.use_count;
				if( bp_use_count <= 0 ) continue;

				for( int j=BLOCK_PTCL_NUM-1;j>=0;j-- )
				{
					var ptcl	= block.ptcls[ j ];
					if( ptcl.frame == rymFXManager.INVALID_FRAME ) continue;

					int vtx		= block.idx_top + (j<<2);

					//------------------------------------------------
					//!< 寿命更新
					//------------------------------------------------
					float norm_frame;
					if( update_posture )
					{
						if( ptcl.frame >= 0 ) 
						{
							norm_frame	= elapsed_frame;
							ptcl.frame	+= norm_frame;
						}
						else
						{
							norm_frame	= -ptcl.frame;
							ptcl.frame	= norm_frame;
						}
						// Expiry clears the quad and frees the slot, keeping the counts matched
						// with Emit.
						if( ptcl.frame > LIFE_FRAME )
						{
							ClearVtx( vtx );
							ptcl.frame	= rymFXManager.INVALID_FRAME;
							block.use_count--;
							m_active_num--;

							if( --bp_use_count == 0 ) { break; }
							continue;
						}

						float norm	= ptcl.frame;
						norm_frame	= norm * (1.0f/LIFE_FRAME);
					}
					else
					{
						float norm		= ptcl.frame;
						norm_frame		= norm * (1.0f/LIFE_FRAME);
					}

					var vec_x			= rotx;
					var vec_z			= rotz;

					//------------------------------------------------
					//!< サイズ計算
					//------------------------------------------------
					float size_x;
					float size_y;
					{
						float norm	= norm_frame;
						// Linear shrink from 5 to 1, then times 1.25, so a quad goes from 6.25 at
						// birth to 1.25 at expiry; at norm_frame 0.5 it is 3.75.
						size_x		= 5 + (-4)*norm;
						size_y		= 5 + (-4)*norm;
					}
					scale.x		= size_x * 1.25f;
					scale.y		= size_y * 1.25f;

					//------------------------------------------------
					//!< 色計算
					//------------------------------------------------
					float r,g,b;
					{
						float norm		= norm_frame;
						// For the first 0.8 of life the factor is (norm*1.25) squared, reaching
						// full strength at 0.8; at 0.4 the factor is 0.25, so b is 0.25 and g
						// about 0.094. The last 0.2 is stretched by 5 and fades linearly to zero.
						if( norm < 0.8f )
						{
							norm	*= 1.25f;
							norm	*= norm;
							r		= 0.127202f*norm;
							g		= 0.377691f*norm;
							b		= norm;
						}
						else
						{
							norm		= (norm - 0.8f) * 5;
							r		= 0.127202f + (0-0.127202f)*norm;
							g		= 0.377691f + (0-0.377691f)*norm;
							b		= 1 + (0-1)*norm;
						}
					} 
					color.r			= plug_color.r * r;
					color.g			= plug_color.g * g;
					color.b			= plug_color.b * b;

					//------------------------------------------------
					//!< 位置計算
					//------------------------------------------------
					Vector3	pos;
					// Bit 16 clear swaps the U ends so U runs from 1 to 0, mirroring the texture
					// across its width; bit 16 set keeps 0 to 1.
					if( ((ptcl.unique&1<<16) == 0) != false )
					{
						vec_uv1.x		= uv2.x;
						vec_uv2.x		= uv1.x;
					}
					else
					{
						vec_uv1.x		= uv1.x;
						vec_uv2.x		= uv2.x;
					}

					// Bit 17 does the same for V, so each particle gets one of four mirrorings.
					if( ((ptcl.unique&1<<17) == 0) != false )
					{
						vec_uv1.y		= uv2.y;
						vec_uv2.y		= uv1.y;
					}
					else
					{
						vec_uv1.y		= uv1.y;
						vec_uv2.y		= uv2.y;
					}
					
					if( skip_local )
					{
						pos.x		= ptcl.pos.x * local_scale.x;
						pos.y		= ptcl.pos.y * local_scale.y;
						pos.z		= ptcl.pos.z * local_scale.z;
					}
					else
					{
						pos			= ptcl.pos;
					}
					
					// Only the offset is rotated here; the edge directions keep the camera-derived
					// orientation.
					inverse_mtx.GetRotate( out pos, ref pos );

					pos.x		+= global_pos.x;
					pos.y		+= global_pos.y;
					pos.z		+= global_pos.z;
					pos.x		-= global_pos.x;
					pos.y		-= global_pos.y;
					pos.z		-= global_pos.z;

					float par_scale_x	= scale.x*local_scale.x;
					float par_scale_y	= scale.y*local_scale.y;
					
					vec_x.x		*= par_scale_x;
					vec_x.y		*= par_scale_x;
					vec_x.z		*= par_scale_x;

					vec_z.x		*= par_scale_y;
					vec_z.y		*= par_scale_y;
					vec_z.z		*= par_scale_y;
					SetVtxPos( vtx, ref pos, ref vec_x, ref vec_z );
					// Writes the chosen corner UVs into this slot's four vertices.
					SetVtxUV( uvs, vtx, ref vec_uv1, ref vec_uv2 );
					SetVtxColor( colors, vtx, ref color );
					if( --bp_use_count == 0 ) { break; }
				}
			}
		}
	}
}
