/*
 * Plays a single-particle effect: while m_emit_count is below 1 it takes a free slot from one
 * 16-slot block, ages it over a 165-frame life and draws it as a quad. The quad runs through a
 * size and color curve, with a sine sway along fv0 after frame 45. Update refreshes the child
 * samples, then EmitParticles spawns and calls UpdateParticles, which writes m_verts and feeds
 * each particle's pose, scale and color to its child object. The vertices go to the mesh after
 * that. Draw renders the mesh and then the samples.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	class EeL_gacha_start_01p4 : rymFXParticle2Base
	{
		/// <summary>
		/// Registers the passed child objects and then this instance as child samples, in that
		/// order.
		/// </summary>
		public EeL_gacha_start_01p4( object[] child_objects ) : base( 4 )
		{
			//----------------------------------
			//	子オブジェクトの入力
			//----------------------------------
			P2ChildObject_Script_InitChildSamples( child_objects );
			P2ChildObject_Script_InitChildSamples( this );
		}

		/// <summary>
		/// One particle slot. frame holds the sentinel 3.402823E+38 when the slot is free, a
		/// negative value just after emission while the age is still to be applied, and otherwise
		/// the age in frames. child_objects holds the single child attached to the slot.
		/// </summary>
		private class Ptcl
		{
			public Vector3		pos;

			public Vector3		init_pos;

			public float		frame   = 3.402823E+38f;

			public Vector3		fv0;

			public rymFXObjectBase[]	child_objects	= new rymFXObjectBase[1];
		}

		/// <summary>
		/// A fixed group of 16 slots. use_count is the number of live slots, so the update can skip
		/// an empty block and stop early. idx_top is the block's first vertex index.
		/// </summary>
		private class Block
		{
			public int		use_count;

			public int		idx_top;

			public Ptcl[]	ptcls	= new Ptcl[16];

			public Block( int idx )
			{
				idx_top		= idx;
				for( int i=0; i<16; ++i ){
					ptcls[i]	= new Ptcl();
				}
			}
		}

		/// <summary>
		/// Only one block is created, so there are at most 16 particles and every slot search wraps
		/// back to block 0.
		/// </summary>
		private Block[]		m_blocks = new Block[1];

		public override void	Init()
		{
			m_max_ptcl_num	= 16u;
			
			//----------------------------------
			//	頂点による表示初期化
			//----------------------------------
			Vector2[] uvs = new Vector2[]{
				new Vector2(0.25f, 0.75f),
				new Vector2(0.50f, 0.75f),
				new Vector2(0.25f, 1.00f),
				new Vector2(0.50f, 1.00f),
			};
			// Builds 16 quads, one per slot, all sharing one UV rectangle and tinted white times
			// the plug color.
			InitMesh( 16, new Color(1,1,1,1) * m_plug.real_color, uvs );

			for( int i=0; i<1; ++i ){
				// 64*i is 16 quads × 4 vertices per block, so block 0 starts at vertex 0.
				m_blocks[i] = new Block( 64*i );
			}

			InitSamples();
		}

		public override void	Update( Camera camera, float elapsed_frame )
		{
			// Samples are refreshed first. EmitParticles then runs the particle pass that fills
			// m_verts, and only after that are the vertices pushed to the mesh.
			UpdateSamples();

			EmitParticles( elapsed_frame, m_fx.GetCurFrame(), true );

			m_mesh.vertices = m_verts;
		}

		//----------------------------------
		//	概要	放出
		//----------------------------------
		private void	EmitParticles( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			float local_frame = cur_frame - m_plug.start;
			bool enable = m_plug.IsEnable( cur_frame );
			bool emit   = enable && this.CanEmit();
			if( emit ){
				// m_emit_frame counts down to the next emission. Each pass of the loop below adds
				// 10, so one large step can owe several emissions.
				m_emit_frame -= elapsed_frame;

				if( m_emit_frame <= 0.0f ){
					Vector3 pos = m_plug.transform.position;

					Quaternion rot          = m_plug.transform.rotation;
					rymMatrix3x3	mtx = new rymMatrix3x3();
					mtx.FromQuaternion( ref rot );

					Vector3 scl             = m_plug.transform.lossyScale;
					bool enable_init_scl    = false;
					// If lossyScale differs from 1 by at least 1e-6 on any axis, it is applied to
					// fv0. Otherwise scl.x becomes the sentinel, so the check after GetRotate
					// skips scaling.
					if( Mathf.Abs(1.0f - scl.x) >= 0.000001f ){ enable_init_scl = true; }
					else
					if( Mathf.Abs(1.0f - scl.y) >= 0.000001f ){ enable_init_scl = true; }
					else
					if( Mathf.Abs(1.0f - scl.z) >= 0.000001f ){ enable_init_scl = true; }

					if( !enable_init_scl ){ scl.x = 3.402823E+38f; }

					// retro_frame is how long ago this emission was due: m_emit_frame −3 yields a
					// particle that starts 3 frames old. Emissions owed more than 165 frames (the
					// life) are dropped, and each emission raises m_emit_count past the limit of
					// 1.
					for( ; m_emit_frame <= 0.0f ; m_emit_frame += 10.0f ){
						float        t = local_frame;
						float	st_t = t / m_plug.frame_num;

						float	retro_frame = -m_emit_frame;
						if( retro_frame <= 165.0f && m_emit_count<1 ){
							m_emit_count++;
							Ptcl ptcl   = null;
							int	find_x	= m_find_x;
							int	find_y	= m_find_y;
							int  find    = 16;
							// Scans at most 16 slots from the stored cursor for the free sentinel,
							// wrapping blocks (always block 0 here). find drops only for occupied
							// slots passed.
							while( find > 0 ){
								Block	block		= m_blocks[find_y];

								while( find_x < 16 ){
									if( block.ptcls[find_x].frame == 3.402823e+38f ){
										ptcl					= block.ptcls[find_x];
										block.use_count			+=1;
										m_active_num			+=1;
										m_find_x				= find_x+1;
										m_find_y				= find_y;
										find					= 0;
										break;
									}
									find_x				+=1;
									find				-=1;
								}
								find_x					= 0;
								if( (find_y+=1) >= 1 )	find_y = 0;
							}
							m_find_x	= find_x;
							m_find_y	= find_y;

							// Every slot is busy, so this emission is skipped while the loop still
							// advances m_emit_frame.
							if( null == ptcl ){
								continue;
							}

							// Stored negative so the first UpdateParticles pass takes retro_frame
							// itself as the age instead of adding elapsed_frame.
							ptcl.frame      = -retro_frame;
							ptcl.init_pos   = pos;

							// fv0 comes from the emitter rotation matrix via GetRotate with 4, 8,
							// 0. It is the direction of the sway applied after frame 45.
							mtx.GetRotate( out ptcl.fv0, 4.0f, 8.0f, 0.0f );
							if( 3.402823E+38f != scl.x ){
								ptcl.fv0.x			*= scl.x;
								ptcl.fv0.y			*= scl.y;
								ptcl.fv0.z			*= scl.z;
							}

							// pos is never changed afterwards; placement comes from the emitter
							// transform on each update.
							ptcl.pos.x	= ptcl.pos.y	= ptcl.pos.z	= 0.0f;
						}
					}
				}
			}
			
			// Runs on every update, even with no emission, so live particles keep aging and
			// expire.
			UpdateParticles( elapsed_frame );
		}

		//----------------------------------
		//	概要	演算
		//----------------------------------
		private void	UpdateParticles( float elapsed_frame )
		{
			Vector3			pos, scl, rand_scl, local_scl, scl_scl;
			Quaternion		rot;
			rymMatrix3x3	mtx;

			bool enable_trs = base.GetTRS(
				out pos, out rot, out scl, out mtx,
				out rand_scl, out local_scl, out scl_scl
			);
			// With zero or negative elapsed frames the ages stay put, but quads and children are
			// still refreshed.
			bool enable = 0.0f < elapsed_frame;

			//----------------------------------
		
			P2ChildObject_Script_ChildProcInfo	prm
			= new P2ChildObject_Script_ChildProcInfo( elapsed_frame, m_child_samples );
			{
				// The child info carries the same 165-frame life. Its x/y scale, position,
				// rotation and color are filled per particle below.
				prm.life	= 165.0f;
				prm.scale.z	= 1.0f * scl.z;
			}
			P2ChildObject_Script_Proc( m_child_objs, elapsed_frame );

			//----------------------------------
		
			Color       plug_color = m_plug.real_color;
            Color       color;
            {
                color   = new Color();
                { m_update_color = true; };
                color.a = plug_color.a;
            }
            Vector3		vx	    = new Vector3( 1.0f, 0.0f, 0.0f );
			Vector3		vy	    = new Vector3( 0.0f, 1.0f, 0.0f );
			Quaternion	rot2    = rot;
			Quaternion	full_rot= rot2;

			Vector3 tblscl   = new Vector3( 1.0f, 1.0f, 1.0f );
			//----------------------------------

			Vector2[]	uvs		= m_uvs;
			Color[]		colors	= m_colors;

			foreach( Block block in m_blocks ){
				if( null == block ){ break; }
				if( 0 >= block.use_count ){ continue; }

				int	active_num	= block.use_count;
				// Walks slots from last to first. active_num counts the live slots left, so the
				// loop ends after the last one.
				for( int i=15; i>=0; --i ){
					Ptcl	ptcl	= block.ptcls[i];
					if( 3.402823E+38f == ptcl.frame ){ continue; }

					//----------------------------------
					//	平面データ取り出し
					//----------------------------------
					int	pi	= block.idx_top + (i<<2);

					float	cur_frame, cur_t, uvy;
					bool enable_pos;
					if( enable )
					{
						if( 0.0f <= ptcl.frame ){
							cur_frame   = elapsed_frame;
							ptcl.frame += cur_frame;
						}else {
							cur_frame   = -ptcl.frame;
							ptcl.frame  = cur_frame;
						}

						// Past the 165-frame life the age is clamped and enable_pos turns false.
						// The particle still passes through the child step once, then is released
						// below.
						if( ptcl.frame > 165.0f ){
							cur_frame  -= ptcl.frame - 165.0f;
							ptcl.frame  = 165.0f;
							enable_pos  = false;

							uvy         = 1.0f;
							cur_t       = 165.0f;
						}else {

							enable_pos  = true;

							// 0.0〜1.0 に正規化
							cur_t		= ptcl.frame;
							// uvy is the normalized age; frame 33 gives 0.2.
							uvy			= cur_t * (1.0f / 165.0f);
						}
					}else{
						enable_pos  = true;

						// 0.0〜1.0 に正規化
						cur_t   = ptcl.frame;
						uvy     = cur_t * (1.0f/165.0f);
					}

					//----------------------------------
					//	スケール
					//----------------------------------
					vx			= Vector3.right;
					vy			= Vector3.up;
					full_rot	= rot2;

					float	scl_x, scl_y;
					float	st	= uvy;
					// Size curve on the normalized age: it shrinks from 10 to 0.1 over the first
					// 10%, grows to 0.8 by 15%, then rises quadratically to 1.5 at the end. For
					// uvy 0.05, st is 0.5, the scale is 5.05 and the quad size is 96 × 5.05 =
					// 484.8.
					if( st < 0.1f ){
						st		*= 10.0f;
						scl_x	= 10.0f + -9.9f*st;
						scl_y	= 10.0f + -9.9f*st;
					}else
					if( st < 0.15f ){
						st		= (st - 0.1f) * 19.999998f;
						scl_x	= 0.1f + 0.7f*st;
						scl_y	= 0.1f + 0.7f*st;
					}else {
						st		= (st - 0.15f) * 1.176471f;
						st		*= st;
						scl_x	= 0.8f + 0.7f*st;
						scl_y	= 0.8f + 0.7f*st;
					}

					tblscl.x			= 96.0f * scl_x;
					tblscl.y			= 96.0f * scl_y;

					//	シミュレーション情報出力
					prm.scale.x	= scl_x * scl.x;
					prm.scale.y	= scl_y * scl.y;

					//----------------------------------
					//	カラー
					//----------------------------------
					float	col_r, col_g, col_b;
					float	ct	= uvy;
					// Before 16% of life, RGB falls from (1, 0.753, 0.503) to a gray of 0.252.
					// After that the gray rises linearly to 0.503 at the end. Alpha stays the plug
					// alpha.
					if( ct < 0.16f ){
						ct		*= 6.25f;
						col_r	= 1.0f + -0.747554f*ct;
						col_g	= 0.753425f + -0.500979f*ct;
						col_b	= 0.502935f + -0.250489f*ct;
					}else {
						ct		= (ct - 0.16f) * 1.190476f;
						col_r	= 0.252446f + 0.250489f*ct;
						col_g	= 0.252446f + 0.250489f*ct;
						col_b	= 0.252446f + 0.250489f*ct;
					}

					color.r		=	plug_color.r * col_r;
					color.g		=	plug_color.g * col_g;
					color.b		=	plug_color.b * col_b;

					//----------------------------------
					//	位置
					//----------------------------------
					Vector3 vpos;
					if( enable_trs )
					{
						vpos.x  = ptcl.pos.x * scl.x;
						vpos.y  = ptcl.pos.y * scl.y;
						vpos.z  = ptcl.pos.z * scl.z;
					}else {
						vpos    = ptcl.pos;
					}

					mtx.GetRotate( out vpos, ref vpos );
					base.Rot2Vec( ref vx, ref vy, ref mtx );

					vpos.x = vpos.x + pos.x;
					vpos.y = vpos.y + pos.y;
					vpos.z = vpos.z + pos.z;
				
					float	t		= ptcl.frame;
					// From frame 45 the particle sways along fv0 by sin((frame − 45) × 1.22173);
					// frame 46 gives about 0.94 of fv0.
					if( t >= 45.0f ){
						t		-= 45.0f;
						float  rad  = rymSinCos.Sin( t*1.22173f );
						vpos.x += rad*ptcl.fv0.x;
						vpos.y += rad*ptcl.fv0.y;
						vpos.z += rad*ptcl.fv0.z;
					}

					//----------------------------------
					//	更新
					//----------------------------------
					// シミュレーション情報出力
					prm.pos	= vpos;
				    
					// 親座標情報を元に戻す
					vpos.x	-= pos.x;
					vpos.y	-= pos.y;
					vpos.z	-= pos.z;

					// The child got the world position. The mesh takes the position relative to
					// the emitter, with the quad half-axes scaled by size times parent scale.
					float	del_x		= tblscl.x * scl.x;
					float	del_y		= tblscl.y * scl.y;

					vx.x			*= del_x;
					vx.y			*= del_x;
					vx.z			*= del_x;
					vy.x			*= del_y;
					vy.y			*= del_y;
					vy.z			*= del_y;

					// Vertices are written only while the particle is alive; on the expiry pass
					// the quad is cleared below instead.
					if( enable_pos ){
						SetVtxPos( pi, ref vpos, ref vx, ref vy );
						SetVtxColor( colors, pi, ref color );
					}

					prm.rot		= full_rot;
					prm.color	= color;

					P2ChildObject_Script_Proc( ref prm, ptcl.child_objects, uvy );

					// Releases the slot: the quad is cleared, the child freed and the sentinel
					// restored so the emit search can reuse it.
					if( !enable_pos ){
						ClearVtx( pi );
						FreeChild( ptcl.child_objects );

						ptcl.frame	= 3.402823E+38f;
						block.use_count	-= 1;
						m_active_num	-= 1;
					}

					if( --active_num == 0 )	break;
				}
			}
		}

		//----------------------------------
		//	概要	描画
		//----------------------------------
		public override void	Draw( Camera camera )
		{
			// Draws this mesh first, then the child samples.
			base.Draw( camera );

			base.DrawSamples();
		}
	}
}
