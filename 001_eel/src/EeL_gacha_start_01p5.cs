/*
 * Defines a child particle type, spawned through CI, that draws into a shared sample mesh instead
 * of its own. Update emits and stores the elapsed frames. CA later consumes them, ages particles
 * over a 10-frame life and writes each live quad at the sample's running vertex cursor m_child_pi,
 * so several children pack their quads one after another. Emission repeats every 10 frames while
 * CanEmit allows it and the frame has not passed the child plug's end. Particles fade linearly to
 * zero alpha in a tint with no red.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	class EeL_gacha_start_01p5 : rymFXParticle2Base
	{
		public EeL_gacha_start_01p5() : base( 5 )
		{
		}

		//----------------------------------
		//	概要	ポジション保持用構造体
		//----------------------------------
		private class Ptcl
		{
			public Vector3		pos;

			public Vector3		init_pos;

			public float		frame   = 3.402823E+38f;
		}

		private class Block
		{
			public int		use_count;
			public Ptcl[]	ptcls	= new Ptcl[16];

			public Block()
			{
				for( int i=0; i<16; ++i ){
					ptcls[i]	= new Ptcl();
				}
			}
		}

		private Block[]		m_blocks;

		//----------------------------------
		//	概要	CSI
		//----------------------------------
		public override void	CSI( int num )
		{
			//----------------------------------
			//	パーティクルの生成
			//----------------------------------
			m_max_ptcl_num	= 1u;
			
			//----------------------------------
			//	頂点による表示初期化
			//----------------------------------
			Vector2[] uvs = new Vector2[]{
				new Vector2(0.875f, 0.375f),
				new Vector2(1.00f, 0.375f),
				new Vector2(0.875f, 0.50f),
				new Vector2(1.00f, 0.50f),
			};
			InitMesh( num*1, new Color(0f,0.502935f,1f,1) * m_p2child_work.root.m_plug.real_color, uvs );
		}


		//----------------------------------
		//	概要	初期化
		//----------------------------------
		public override void	Init()
		{
			// A single block of 16 slots, which the slot search wraps back to.
			m_blocks	= new Block[1];

			for( int i=0; i<1; ++i ){
				m_blocks[i] = new Block();
			}
		}

		//----------------------------------
        //	概要	更新
        //----------------------------------
        public override void    Update( Camera camera, float elapsed_frame )
		{
			// Only emission happens here; aging and vertex output wait for CA.
			EmitParticles( elapsed_frame, m_fx_cur_frame, true );
		}

		//----------------------------------
		//	概要	放出
		//----------------------------------
		private void	EmitParticles( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			float local_frame = cur_frame;
			// Emission stops once the current frame passes the child plug's end.
			bool enable = (cur_frame <= m_p2child_plug.end);
			bool emit   = enable && this.CanEmit();
			if( emit ){
				m_emit_frame -= elapsed_frame;

				if( m_emit_frame <= 0.0f ){
					Vector3 pos = m_p2child_plug.pos;

					// Each pass owes one emission and moves the timer 10 frames. Emissions due
					// more than 10 frames ago (the life) are skipped because they would already be
					// dead.
					for( ; m_emit_frame <= 0.0f ; m_emit_frame += 10.0f ){
						float        t = local_frame;
						float  st_t = t / m_p2child_plug.end;

						float  retro_frame = -m_emit_frame;
						if( retro_frame <= 10.0f ){
							Ptcl ptcl   = null;
							int  find_x = m_find_x;
							int  find_y = m_find_y;
							int  find    = 16;
							// Looks at up to 16 slots from the stored cursor for the free
							// sentinel. If none is found, ptcl stays null and the emission is
							// skipped.
							while( find > 0 ){
								Block block = m_blocks[find_y];

								while( find_x < 16 ){
									if( block.ptcls[find_x].frame == 3.402823E+38f ){
										ptcl                    = block.ptcls[find_x];
										block.use_count         +=1;
										m_active_num            +=1;
										m_find_x                = find_x+1;
										m_find_y                = find_y;
										find                    = 0;
										break;
									}
									find_x              +=1;
									find                -=1;
								}
								find_x                  = 0;
								if( (find_y+=1) >= 1 )  find_y = 0;
							}
							m_find_x    = find_x;
							m_find_y    = find_y;

							if( null == ptcl ){
								continue;
							}

							// A negative age makes CA apply retro_frame as the first step.
							// init_pos records the spawn point and pos is reset to zero.
							ptcl.frame                  = -retro_frame;
							ptcl.init_pos               = pos;

							ptcl.pos.x                  = ptcl.pos.y    = ptcl.pos.z    = 0.0f;
						}
					}
				}
			}

			// Saved for CA, which reads and zeroes it, so a second CA without an Update in between
			// does not age particles again.
			m_elapsed_frame = elapsed_frame;
		}

		private float			m_elapsed_frame;

		//----------------------------------
		//	概要	演算
		//----------------------------------
		public override void    CA()
		{
			float	elapsed_frame	= m_elapsed_frame;
					m_elapsed_frame	= 0.0f;

			{
				Vector3 pos, root_pos, scl, vpos, vx, vy;
				Quaternion rot;

				rymMatrix3x3	mtx;

				bool enable_trs	= base.GetTRS_C_ExendScale(
					out pos, out root_pos, out rot, out scl,
					out mtx, out vpos, out vx, out vy
				);
				// Zero elapsed, as after a repeated CA, draws without aging.
				bool enable = 0.0f < elapsed_frame;

				//----------------------------------
				//	色の計算
				//----------------------------------
				Color       plug_color = m_p2child_plug.color;
				Color       color;
				{
					// Fixed tint of no red, half green and full blue of the plug color. Only alpha
					// changes per particle.
					color = new Color();
					m_update_color = true;
					color.r = 0.0f;
					color.g = plug_color.g * 0.502935f;
					color.b = plug_color.b;
				}
				bool vtx_update_color	= this.m_update_color;

				//----------------------------------
				//	表示サイズ
				//----------------------------------
				vx = new Vector3( 89.0f, 0.0f, 0.0f );
				vy = new Vector3( 0.0f, 89.0f, 0.0f );
				vx *= scl.x;
				vy *= scl.y;
				mtx.GetRotate( out vx, ref vx );
				mtx.GetRotate( out vy, ref vy );

				//----------------------------------
				
				{
					rymFXObject	sample	= this.m_p2child_work.sample;
					// cur_vi is the shared sample's vertex cursor. Each drawn particle takes the
					// next 4 vertices, and the cursor is written back for the next child.
					int 		cur_vi		= sample.m_child_pi;
					
					Vector2[]	uvs		= sample.m_uvs;
					Color[]		colors	= sample.m_colors;

					foreach( Block block in m_blocks ){
						if( null == block ){ break; }
						if( 0 >= block.use_count ){ continue; }

						int	active_num	= block.use_count;
						for( int i=15; i>=0; --i ){
							Ptcl	ptcl	= block.ptcls[i];
							if( 3.402823E+38f == ptcl.frame ){ continue; }

							float	cur_frame, tbl_frame, uvs_x;
							if( enable ){
								if( 0.0f <= ptcl.frame ){
									cur_frame   = elapsed_frame;
									ptcl.frame += cur_frame;
								}else {
									cur_frame   = -ptcl.frame;
									ptcl.frame  = cur_frame;
								}

								// After 10 frames the slot is freed without drawing, so it takes
								// no vertices from the sample.
								if( ptcl.frame > 10.0f ) {
									ptcl.frame	= 3.402823E+38f;
									block.use_count	-= 1;
									m_active_num	-= 1;

									if( --active_num == 0 )	break;
									continue;
								}else {
									tbl_frame   = ptcl.frame;
									uvs_x       = tbl_frame * (1.0f/10.0f);
								}
							}else{
								tbl_frame   = ptcl.frame;
								uvs_x       = tbl_frame * (1.0f/10.0f);
							}

							{
								float	a;
								// Alpha fades linearly: age 4 gives uvs_x 0.4 and alpha 0.6 × plug
								// alpha.
								a = 1.0f - uvs_x;

								color.a = plug_color.a * a;
							}

							if( enable_trs ){
								{
									vpos.x = ptcl.pos.x * scl.x;
									vpos.y = ptcl.pos.y * scl.y;
									vpos.z = ptcl.pos.z * scl.z;
								}
							}else {
								vpos = ptcl.pos;
							}

							mtx.GetRotate( out vpos, ref vpos );

							vpos.x = vpos.x + pos.x;
							vpos.y = vpos.y + pos.y;
							vpos.z = vpos.z + pos.z;

							// Made relative to root_pos before it is written into the shared
							// sample's vertices.
							vpos.x = vpos.x - root_pos.x;
							vpos.y = vpos.y - root_pos.y;
							vpos.z = vpos.z - root_pos.z;
							
							SetVtxPos_C( cur_vi, ref vpos, ref vx, ref vy, ref uvs, ref colors );
							SetVtxColor( colors, cur_vi, ref color );
							cur_vi += 4;

							if( --active_num == 0 )	break;
						}
					}

					sample.m_child_pi = cur_vi;
				}
            }
		}

		//----------------------------------
		//	概要	子作成
		//----------------------------------
		public override rymFXObject CI(float ptcl_life)
		{
			// Each child is a new instance of this type, set up with the given particle lifetime.
			return base.P2ChildObject_Script_Instantiate_Init(
				new EeL_gacha_start_01p5(),
				ptcl_life
			);
		}
	}
}
