/*
 * Drives two billboard particle passes that share the same emission, aging, sizing and placement,
 * and differ in base tint and colour ramp. Each pass keeps a fixed pool of sixteen particles in
 * one Block, and every slot maps to four consecutive mesh vertices. Init must run first, because
 * it builds the mesh and the pool. Each Update then calls Emit, which spawns one particle per
 * eight frames of accumulated time while the plug is enabled. Emit then calls Update2, which ages
 * every live particle, frees it after sixteen frames and rewrites its quad's position, size and
 * colour. Update then copies m_verts into the mesh.
 */
using UnityEngine;
using rhyme;
namespace eel
{
	/// <summary>
	/// Pass 0: its quads start short and wide, stretch tall and narrow with squared age, and pass
	/// through a three-segment RGB ramp that ends at black.
	/// </summary>
	class EeL_btl_hit_heal_01p0 : rymFXParticle2Base
	{
		/// <summary>
		/// With a single block, the slot search in Emit and the block loop in Update2 each cover
		/// just the sixteen slots of m_blocks[0].
		/// </summary>
		private const int	BLOCK_NUM		= 1;
		private const int	BLOCK_PTCL_NUM	= 16;
		/// <summary>
		/// Vertex stride between blocks: four vertices per particle times sixteen particles gives
		/// 64, so block i starts at vertex i*64.
		/// </summary>
		private const int	MAX_BLOCK_PTCL	= BLOCK_PTCL_NUM * 4;
		/// <summary>
		/// Age in frames past which Update2 frees a particle; also the divisor that maps age to
		/// norm_frame in 0..1.
		/// </summary>
		private const float	LIFE_FRAME		= 16;

		private class Ptcl
		{
			/// <summary>
			/// INVALID_FRAME marks a free slot. A negative value marks a particle emitted this
			/// update, with its age held as the magnitude. A non-negative value is the current age.
			/// </summary>
			public float frame = rymFXManager.INVALID_FRAME;
			public Vector3	pos;
			public Vector3	init_pos;
			/// <summary>
			/// Base width and height chosen at emission, multiplied each update by the
			/// age-dependent size factors.
			/// </summary>
			public float scale_x;
			public float scale_y;
		}

		private class Block
		{
			/// <summary>
			/// Live slots in this block; Update2 skips the block at zero and stops scanning once it
			/// has visited this many live slots.
			/// </summary>
			public int use_count = 0;
			/// <summary>
			/// First vertex of this block in the shared mesh.
			/// </summary>
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[BLOCK_PTCL_NUM];

			public Block( int idx )
			{
				idx_top = idx;
				for( int i=0;i<BLOCK_PTCL_NUM;i++ )
				{
					// Every slot is created up front with frame at INVALID_FRAME, so emission only
					// claims slots and never allocates.
					ptcls[ i ] = new Ptcl();
				}
			}
		}
		private Block[]	m_blocks	= new Block[ BLOCK_NUM ];

		//============================================================================
		public	EeL_btl_hit_heal_01p0() : base( 0 ) { }

		//----------------------------------------------------------------------------
		public	override void Init()
		{
			const int MAX_PTCL		= 2;
			m_max_ptcl_num			= MAX_PTCL;
			// One full 0..1 texture square per quad; Update never rewrites these UVs.
			Vector2[] uvs		= new Vector2[]
				{
					new Vector2( 0, 0 ),
					new Vector2( 1, 0 ),
					new Vector2( 0, 1 ),
					new Vector2( 1, 1 ),
				};
			// Room for sixteen quads, with the base tint multiplied by the plug colour; pass 1
			// passes a different tint here.
			InitMesh( BLOCK_NUM * BLOCK_PTCL_NUM, new Color( 1, 1, 1, 1 ) * m_plug.real_color, uvs );
			for( int i=0;i<BLOCK_NUM;i++ )
			{
				m_blocks[ i ]	= new Block( i * MAX_BLOCK_PTCL );
			}
		}

        //----------------------------------------------------------------------------
        public	override void Update( Camera camera, float elapsed_frame )
		{
			// Spawning and aging both happen inside Emit; the vertex array it filled is then
			// pushed to the mesh.
			Emit( elapsed_frame, m_fx.GetCurFrame(), true );
			m_mesh.vertices	= m_verts;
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
				// m_emit_frame is a countdown kept across updates: elapsed time is subtracted here
				// and each spawn adds eight, so spawns stay eight frames apart even when one
				// update covers several intervals.
				m_emit_frame	-= elapsed_frame;
				if( m_emit_frame <= 0 )
				{
					Vector3		init_pos	= m_plug.transform.position;

					// Example: with m_emit_frame at 2 and elapsed_frame 5, the counter drops to -3
					// and one particle spawns with lateness 3. The counter then becomes 5 and the
					// loop ends.
					for( ; m_emit_frame <= 0; m_emit_frame += 8 )
					{
						float local_frame		= count;
						float ratio				= local_frame / m_plug.frame_num;

						// How many frames before the end of this update the spawn was due; this
						// becomes the particle's starting age.
						float emit_cur_frame	= -m_emit_frame;
						// A spawn due more than the lifetime ago would already be dead, so it is
						// skipped, yet the counter still advances.
						if( emit_cur_frame <= 16 )
						{
							Ptcl ptcl		= null;
							int find_x		= m_find_x;
							int find_y		= m_find_y;

							// Scans slots from the stored cursor and wraps across blocks; rest
							// bounds the search so that a full pool ends it with ptcl still null.
							for( int rest=BLOCK_NUM*BLOCK_PTCL_NUM;rest>0; )
							{
								Block block			= m_blocks[ find_y ];
								for( ;find_x<BLOCK_PTCL_NUM; ++find_x, --rest )
								{
									// A slot counts as free only when its frame equals
									// INVALID_FRAME. Claiming it raises both the block and the
									// global live counts, which Update2 lowers again when the
									// particle expires.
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

							// Pool full: this spawn is dropped and the loop moves on to the next
							// interval.
							if( ptcl == null ) { continue; }
							// Stored negated so Update2 can tell a fresh particle from an aging
							// one and set its age to the lateness instead of adding elapsed_frame.
							ptcl.frame 			= -emit_cur_frame;
							ptcl.init_pos		= init_pos;
							ptcl.pos.x			=
							ptcl.pos.y			=
							ptcl.pos.z			= 0;
							
							// The same random offset from m_rand is added to both base sizes, so
							// width 2 and height 6 shift together.
							float add			= m_rand.GetFloatSymmetry( 0.1f );
							float scale_x		= 2+add;
							float scale_y		= 6+add;
							ptcl.scale_x		= scale_x;;
							ptcl.scale_y		= scale_y;;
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
			// GetTRS supplies the emitter's world position, local scale and inverse rotation
			// matrix used to place every quad; its result decides whether local scale is applied
			// to particle offsets.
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
			var plug_color	= m_plug.real_color;
			var color		= new Color();
			// Colour is rewritten for every live quad, so the colour flag is raised on each pass;
			// alpha comes straight from the plug and only RGB follows the ramp.
			m_update_color	= true;
			color.a			= plug_color.a;

			//------------------------------------------------------------------------
			//!< カメラ考慮してパーティクル回転
			//------------------------------------------------------------------------
			Vector3	rotz;
			Vector3	rotx	= new Vector3();
			// A fixed quarter turn about the X axis; Rot2VecBBY turns it and global_pos into the
			// two edge directions shared by all quads this update.
			Quaternion qt2		= new Quaternion( 0.707107f, 0, 0, 0.707107f );
			Rot2VecBBY( out rotx, out rotz, ref qt2, ref global_pos );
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

				// Walks slots from last to first; bp_use_count is a local copy of the live count
				// so the loop can stop after the last live slot.
				for( int j=BLOCK_PTCL_NUM-1;j>=0;j-- )
				{
					var ptcl	= block.ptcls[ j ];
					if( ptcl.frame == rymFXManager.INVALID_FRAME ) continue;

					// j<<2 is j*4, so slot j owns four vertices starting at idx_top + 4j.
					int vtx		= block.idx_top + (j<<2);

					//------------------------------------------------
					//!< 寿命更新
					//------------------------------------------------
					float norm_frame;
					// Ages advance only while time moves; with elapsed_frame at zero the stored
					// age is just renormalised and nothing expires.
					if( update_posture )
					{
						if( ptcl.frame >= 0 ) 
						{
							norm_frame	= elapsed_frame;
							ptcl.frame	+= norm_frame;
						}
						else
						{
							// First update after emission: a stored -3 becomes age 3, and
							// elapsed_frame is not added because the lateness already covers this
							// update.
							norm_frame	= -ptcl.frame;
							ptcl.frame	= norm_frame;
						}
						// Expiry clears the quad and returns the slot to the pool; both counts
						// must drop here to match the increments made in Emit.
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
						norm		*= norm;
						// Squared age gives an ease-in: width falls from 1 to 0.1 and height rises
						// from 0.5 to 2. At norm_frame 0.5, norm is 0.25, giving 0.775 and 0.875,
						// so base sizes 2 and 6 become 1.55 by 5.25.
						size_x		= 1 + (-0.9f)*norm;
						size_y		= 0.5f + 1.5f*norm;
					}
					scale.x		= ptcl.scale_x*size_x;
					scale.y		= ptcl.scale_y*size_y;

					//------------------------------------------------
					//!< 色計算
					//------------------------------------------------
					float r,g,b;
					{
						const float	change	= 0.3f;
						const float sc_1	= 1.0f	/change;
						const float sc_2	= 2;
						float norm		= norm_frame;
						// Three segments: from 0 to 0.2 the colour rises from black to the first
						// colour, from 0.2 to 0.5 it blends to the second, and from 0.5 to 1 it
						// fades to black. At 0.35 the middle blend runs at 0.5, so r is about
						// 0.378.
						if( norm < 0.2f )
						{
							norm	*= 5;
							r		= 0.502935f*norm;
							g		= 0.252446f*norm;
							b		= 0.127202f*norm;
						}
						else if( norm < 0.2f+change )
						{
							norm	= (norm - 0.2f) * sc_1;
							r		= 0.502935f + (0.252446f - 0.502935f)*norm;
							g		= 0.252446f + (0.127202f-0.252446f)*norm;
							b		= 0.127202f + (0-0.127202f)*norm;
						}
						else
						{
							// sc_2 of 2 maps the last half of life to 0..1, so every channel
							// reaches zero exactly at expiry.
							norm	= (norm - (0.2f+change)) * sc_2;
							r		= 0.252446f + (0-0.252446f)*norm;
							g		= 0.127202f + (0-0.127202f)*norm;
							b		= 0;
						}
					} 
					// Ramp values scale the plug colour channel by channel.
					color.r		= plug_color.r * r;
					color.g		= plug_color.g * g;
					color.b		= plug_color.b * b;

					//------------------------------------------------
					//!< 位置計算
					//------------------------------------------------
					Vector3	pos;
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
					
					// The offset is rotated by inverse_mtx, and Rot2Vec applies the same matrix to
					// the edge directions so the quad turns with it.
					inverse_mtx.GetRotate( out pos, ref pos );
					Rot2Vec( ref vec_x , ref vec_z , ref inverse_mtx );

					pos.x		+= global_pos.x;
					pos.y		+= global_pos.y;
					pos.z		+= global_pos.z;
					pos.x		-= global_pos.x;
					pos.y		-= global_pos.y;
					pos.z		-= global_pos.z;

					// Final edge lengths combine the particle's size with the emitter's local
					// scale on each axis.
					float par_scale_x	= scale.x*local_scale.x;
					float par_scale_y	= scale.y*local_scale.y;
					
					// Shifts the quad along its unscaled height direction by -0.8 times its scaled
					// height, so the shift grows as the particle stretches.
					float push	= -0.8f*par_scale_y;

					pos.x		+= vec_z.x*push;
					pos.y		+= vec_z.y*push;
					pos.z		+= vec_z.z*push;
					
					vec_x.x		*= par_scale_x;
					vec_x.y		*= par_scale_x;
					vec_x.z		*= par_scale_x;

					vec_z.x		*= par_scale_y;
					vec_z.y		*= par_scale_y;
					vec_z.z		*= par_scale_y;
					// Builds this slot's four vertices from pos and the two scaled edge vectors.
					SetVtxPos( vtx, ref pos, ref vec_x, ref vec_z );
					SetVtxColor( colors, vtx, ref color );
					// Stop once every live slot of this block has been drawn.
					if( --bp_use_count == 0 ) { break; }
				}
			}
		}
	}

	/// <summary>
	/// Pass 1 keeps pass 0's pool, timing, aging, sizing and placement. It differs in its base
	/// tint, a red channel held at zero, and a green-blue ramp with different breakpoints.
	/// </summary>
	class EeL_btl_hit_heal_01p1 : rymFXParticle2Base
	{
		private const int	BLOCK_NUM		= 1;
		private const int	BLOCK_PTCL_NUM	= 16;
		private const int	MAX_BLOCK_PTCL	= BLOCK_PTCL_NUM * 4;
		private const float	LIFE_FRAME		= 16;

		private class Ptcl
		{
			public float frame = rymFXManager.INVALID_FRAME;
			public Vector3	pos;
			public Vector3	init_pos;
			public float scale_x;
			public float scale_y;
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
		public	EeL_btl_hit_heal_01p1() : base( 1 ) { }

		//----------------------------------------------------------------------------
		public	override void Init()
		{
			const int MAX_PTCL		= 2;
			m_max_ptcl_num			= MAX_PTCL;
			Vector2[] uvs		= new Vector2[]
				{
					new Vector2( 0, 0 ),
					new Vector2( 1, 0 ),
					new Vector2( 0, 1 ),
					new Vector2( 1, 1 ),
				};
			// The base tint has red zeroed, unlike pass 0.
			InitMesh( BLOCK_NUM * BLOCK_PTCL_NUM, new Color( 0, 1, 1, 1 ) * m_plug.real_color, uvs );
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

					for( ; m_emit_frame <= 0; m_emit_frame += 8 )
					{
						float local_frame		= count;
						float ratio				= local_frame / m_plug.frame_num;

						float emit_cur_frame	= -m_emit_frame;
						if( emit_cur_frame <= 16 )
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
							ptcl.frame 			= -emit_cur_frame;
							ptcl.init_pos		= init_pos;
							ptcl.pos.x			=
							ptcl.pos.y			=
							ptcl.pos.z			= 0;
							
							float add			= m_rand.GetFloatSymmetry( 0.1f );
							float scale_x		= 2+add;
							float scale_y		= 6+add;
							ptcl.scale_x		= scale_x;;
							ptcl.scale_y		= scale_y;;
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
			var plug_color	= m_plug.real_color;
			var color		= new Color();
			m_update_color	= true;
			// Red stays zero for every particle, so only green and blue follow the ramp below.
			color.r			= 0;
			color.a			= plug_color.a;

			//------------------------------------------------------------------------
			//!< カメラ考慮してパーティクル回転
			//------------------------------------------------------------------------
			Vector3	rotz;
			Vector3	rotx	= new Vector3();
			Quaternion qt2		= new Quaternion( 0.707107f, 0, 0, 0.707107f );
			Rot2VecBBY( out rotx, out rotz, ref qt2, ref global_pos );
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
						norm		*= norm;
						size_x		= 1 + (-0.9f)*norm;
						size_y		= 0.5f + 1.5f*norm;
					}
					scale.x		= ptcl.scale_x*size_x;
					scale.y		= ptcl.scale_y*size_y;

					//------------------------------------------------
					//!< 色計算
					//------------------------------------------------
					float g,b;
					{
						const float	change	= 0.4f;
						const float sc_1	= 1.0f	/change;
						const float sc_2	= 5;
						float norm		= norm_frame;
						// Green and blue hold steady for the first 0.4 of life, blend to the
						// second colour by 0.8, then fade to zero by 1, with sc_2 of 5 mapping the
						// last 0.2 to 0..1. At 0.6 the blend runs at 0.5, giving g about 0.315 and
						// b about 0.751.
						if( norm < 0.4f )
						{
							norm	*= 5.0f/2;
							g		= 0.502935f;
							b		= 1;
						}
						else if( norm < 0.4f+change )
						{
							norm	= (norm - 0.4f) * sc_1;
							g		= 0.502935f + (0.127202f - 0.502935f)*norm;
							b		= 1+ (0.502935f-1)*norm;
						}
						else
						{
							norm	= (norm - (0.4f+change)) * sc_2;
							g		= 0.127202f + (0-0.127202f)*norm;
							b		= 0.502935f + (0-0.502935f)*norm;
						}
					} 
					color.g		= plug_color.g * g;
					color.b		= plug_color.b * b;

					//------------------------------------------------
					//!< 位置計算
					//------------------------------------------------
					Vector3	pos;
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
					
					inverse_mtx.GetRotate( out pos, ref pos );
					Rot2Vec( ref vec_x , ref vec_z , ref inverse_mtx );

					pos.x		+= global_pos.x;
					pos.y		+= global_pos.y;
					pos.z		+= global_pos.z;
					pos.x		-= global_pos.x;
					pos.y		-= global_pos.y;
					pos.z		-= global_pos.z;

					float par_scale_x	= scale.x*local_scale.x;
					float par_scale_y	= scale.y*local_scale.y;
					
					float push	= -0.8f*par_scale_y;

					pos.x		+= vec_z.x*push;
					pos.y		+= vec_z.y*push;
					pos.z		+= vec_z.z*push;
					
					vec_x.x		*= par_scale_x;
					vec_x.y		*= par_scale_x;
					vec_x.z		*= par_scale_x;

					vec_z.x		*= par_scale_y;
					vec_z.y		*= par_scale_y;
					vec_z.z		*= par_scale_y;
					SetVtxPos( vtx, ref pos, ref vec_x, ref vec_z );
					SetVtxColor( colors, vtx, ref color );
					if( --bp_use_count == 0 ) { break; }
				}
			}
		}
	}
}
