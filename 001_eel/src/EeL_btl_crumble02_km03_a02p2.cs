/*
 * Spawns and animates a small puff of soft quads. Each 2 frames of the emission timer place one
 * particle in a single block of 16 slots. calc ages, moves and fades each live particle before
 * Update pushes the vertex and UV arrays to the mesh. Start points fill a flattened ellipse in x
 * and y with a random depth in z, and each particle travels outward along its jittered start
 * direction at a speed that eases to zero at the end of its life. Quads dip to half size early and
 * grow back, while alpha fades in over the first fifth of life and out over the rest.
 */
using rhyme;
using System;
using UnityEngine;

namespace eel
{
	class EeL_btl_crumble02_km03_a02p2 : rymFXParticle2Base
	{
		class Ptcl
		{
			/// <summary>
			/// float.MaxValue marks a free slot; a negative value marks a new particle carrying its
			/// emission backlog, which calc converts into its first age.
			/// </summary>
			public float frame = float.MaxValue;
			public Vector3 pos;
			public Vector3 init_pos;
			public float life;
			public Vector3 speed;
			public Quaternion rot;
			public float scale_x, scale_y;
			public uint unique;
		};
		class Block
		{
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[InitCount];
			public Block(int idx)
			{
				idx_top = idx;
				for(int i=0; i<InitCount; i++) ptcls[i] = new Ptcl();
			}
		};
		/// <summary>
		/// One block of 16 slots, matching the 16 quads requested in Init.
		/// </summary>
		Block[] m_blocks = new Block[1];
		const int InitCount = 16;

		public EeL_btl_crumble02_km03_a02p2():base(2) { }

		public override void Init()
		{
			m_max_ptcl_num = 15;
			var uvs = new Vector2[]{ new Vector2(), new Vector2(), new Vector2(), new Vector2() };
			InitMesh( 16*1, new Color(0.502935f,0.502935f,0.491194f,1f)*m_plug.real_color, uvs );
			// The single block starts at vertex 0, with four vertices per slot.
			for(int i=0; i<m_blocks.Length; i++) m_blocks[i] = new Block(i*InitCount*4);
		}
		public override void Update( Camera camera, float elapsed_frame )
		{
			process( elapsed_frame, m_fx.GetCurFrame(), true );
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		void process( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			float particle_time = cur_frame - m_plug.start;
			bool enable = m_plug.IsEnable( cur_frame );
			if (enable && CanEmit())
			{
				// emitパーティクル
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= 0f )
				{
					var emitter_pos = m_plug.transform.position;
					while( m_emit_frame <= 0f )
					{
						float frame_rate = particle_time / m_plug.frame_num;
						{
							// ff is how many frames ago this spawn should have happened and
							// becomes the particle's starting age.
							float ff=-m_emit_frame;
							for(int xx=1; xx>0; xx--)
							{
								// ff:frame
								// *** パーティクル基本情報 ***
								float life = 45f + m_rand.GetFloatSymmetry( 15f );
								// A backlog longer than the drawn life means the particle would
								// already be dead, so it is skipped.
								if( ff > life ) continue;
								// *** パーティクル情報 ***
								Ptcl pptcl = null;
								int x0=m_find_x, y0=m_find_y;
								// Scans the 16 slots from the cursor; with one block, y0 always
								// wraps back to 0, and the assignment after the loop restarts the
								// next search at slot 0.
								for(int ll=1*InitCount; ll>0; )
								{
									Block pb = m_blocks[y0];
									for(; x0<InitCount; x0++, ll--)
									{
										if( pb.ptcls[x0].frame == float.MaxValue )
										{
											pptcl = pb.ptcls[x0];
											pb.use_count++;
											m_active_num++;
											m_find_x = x0 + 1; m_find_y = y0; ll = 0; break;
										}
									}
									x0=0; if( ++y0 >= 1 ) y0=0;
								}
								m_find_x = x0; m_find_y = y0;
								// Every slot is busy, so this emission is dropped.
								if( pptcl == null ) continue;
								pptcl.life = life;
								// The negative age tells calc to age the particle by exactly ff on
								// its first moving update.
								pptcl.frame = -ff;
								pptcl.init_pos = emitter_pos;
								// *** パーティクル拡張情報 ***

								float ang0,ang1;
								// A random angle and the square root of a random radius spread
								// points evenly over the area instead of bunching them at the
								// centre; x is stretched by 0.1 and y by 0.75, giving a narrow,
								// tall ellipse.
								rymSinCos.Get( m_rand.GetFloat( rymUtil.PI ), out ang0, out ang1 );
								float r0 = rymUtil.FastSqrt( m_rand.GetFloat() );
								pptcl.pos.x = (0.1f*r0*ang0);
								pptcl.pos.y = (0.75f*r0*ang1);
								r0 *= rymUtil.HALF_PIf;
								float t0,t1;
								rymSinCos.Get( r0, out t0, out t1 );
								r0 = m_rand.GetFloatSymmetry();
								// Folds the signed random value toward ±1 while keeping its sign:
								// 0.5 becomes 0.75 and -0.5 becomes -0.75, so depths cluster away
								// from the middle.
								if( r0 >= 0f ) r0 = 1f - (r0*r0); else r0 = -1f + (r0*r0);
								pptcl.pos.z = (r0*rymUtil.FastSqrt(t1));
								// pptcl.posの向きはランダム.
								float deg = rymUtil.HALF_PIf + m_rand.GetFloatSymmetry( 4.712389f );				// 90 + [-270, 270]	[°] .
								rymUtil.QuaternionZXY( out pptcl.rot, deg, 0f, 0f );
								// Travel direction is the normalized start offset, so the puff
								// expands outward from its centre.
								pptcl.speed = pptcl.pos;
								pptcl.speed.Normalize();
								// 向きに誤差をつける.
								rymUtil.RotateZXY( ref pptcl.speed, m_rand.GetFloatSymmetry( rymUtil.PI_OF_6S ), m_rand.GetFloatSymmetry( rymUtil.PI_OF_6S ), m_rand.GetFloatSymmetry( rymUtil.PI_OF_6S ) );
								float sx, sy;
								// One offset feeds both axes, so each quad stays square at a
								// random size around 1.
								float ss = m_rand.GetFloatSymmetry( 0.25f );
								sx = 1f + ss;
								sy = 1f + ss;
								pptcl.scale_x = sx;
								pptcl.scale_y = sy;
								pptcl.unique = m_rand.GetUIntMax();
							}
						}
						m_emit_frame += 2f;
					}
				}

			}
			// calc runs every update, so live particles keep animating after emission stops.
			calc( elapsed_frame );
		}
		void calc(float elapsed_frame)
		{
			Vector3 ofs, scl, zwork, rv, uv;
			Quaternion inv_rot;
			rymMatrix3x3 rot;
			bool use_emit_parent = GetTRS( out ofs, out inv_rot, out scl, out rot, out zwork, out rv, out uv );
			bool move = elapsed_frame > 0f;
			// *** すべてのブロックとパーティクルをUpdate ***
			Vector2 zero_uv = new Vector2( 0.0f, 0.0f );
			Vector2 one_uv = new Vector2( 1.0f, 1.0f );
			Vector2 u, v;
			Color c0 = m_plug.real_color;
			Color c = new Color();
			// Setting this flag on every call makes color_sw true, so full vertex colors,
			// including the per-particle alpha, are written each frame.
			m_update_color = true;
			// Blue uses a different tint factor from red and green, matching the base color given
			// to InitMesh.
			c.r = (c0.r*0.502935f);
			c.g = (c0.g*0.502935f);
			c.b = (c0.b*0.491194f);
			bool color_sw = m_plug.update_color || m_update_color;
			// Autoで参照するため.
			Quaternion q = new Quaternion();
			Vector3 quad_scale = new Vector3(1f,1f,1f);
			// 先に取っておく
			var UVs = m_uvs;
			var Colors = m_colors;
			foreach( Block pb in m_blocks )
			{
				if( pb == null ) break;
				if( pb.use_count <= 0 ) continue; 
				// count drops for each live particle visited, ending the slot loop once all are
				// handled.
				int count = pb.use_count;
				var ptcls = pb.ptcls;
				for(int i=InitCount-1; i>=0; i--)
				{
					Ptcl pt = ptcls[i];
					if( pt.frame == float.MaxValue ) continue;
					int vtx_top = pb.idx_top + (i*4);

					// ライフチェック.
					float dt, life;
					if( move )
					{
						// A negative frame marks a new particle: its age becomes the backlog, and
						// that backlog is used as dt.
						if( pt.frame >= 0 ) { dt = elapsed_frame; pt.frame += dt; }
						else { dt = -pt.frame; pt.frame = dt; }
						// An expired particle has its quad cleared and its slot freed by resetting
						// frame to float.MaxValue.
						if( pt.frame > pt.life ) 
						{ 
							ClearVtx( vtx_top );
							pt.frame = float.MaxValue; pb.use_count--; m_active_num--;
							if( --count <= 0) break;
							continue; 
						}
						life = pt.frame;
						float speed;
						{
							// Speed eases out: with t the life fraction, tt = t(2 - t) and speed =
							// 0.04(1 - tt), so t = 0 moves 0.04 per frame, t = 0.5 moves 0.01, and
							// t = 1 stops.
							float tt = life / pt.life;
							tt = -tt*(tt-2f);
							speed = 0.04f + (-0.04f)*tt;
							dt *= speed;
						}
						pt.pos.x += pt.speed.x * dt;
						pt.pos.y += pt.speed.y * dt;
						pt.pos.z += pt.speed.z * dt;
					}
					else { life = pt.frame; }
					float rate = life / pt.life;
					q = pt.rot;

					float quad_v0, quad_v1;
					// 規定サイズより徐々に大きくなる.
					{
						float sr = rate;
						// Below 10% of life, the scale drops from 1 to 0.5; afterwards it climbs
						// linearly back to 1, e.g. rate 0.55 maps to sr 0.5 and factor 0.75.
						if( sr < 0.1f )
						{
							// 0 - 0.1
							sr *= 10f;
							quad_v0 = 1f + ((-0.5f)*sr);
							quad_v1 = 1f + ((-0.5f)*sr);
						}
						else
						{
							// 0.1 - 1
							sr = (sr-0.1f)*(1f/(1f-0.1f));
							quad_v0 = 0.5f + 0.5f*sr;
							quad_v1 = 0.5f + 0.5f*sr;
						}
					}
					quad_scale.x = (pt.scale_x*quad_v0 );
					quad_scale.y = (pt.scale_y*quad_v1 );
					{
						float c1;
						// Alpha rises from 0 to 1 over the first 20% of life, then falls linearly
						// to 0; rate 0.6 maps to 0.5. rate is overwritten here and not read
						// afterwards.
						if( rate < 0.2f )
						{
							rate *= 5f;
							c1 = rate;
						}
						else
						{
							rate = (rate-0.2f)*(1f/(1f-0.2f));
							c1 = (1f-rate);
						}
						// c is shared by all particles; only its alpha changes per particle before
						// SetVtxColor writes it.
						c.a = (c0.a*c1);
					}
					// CrossFadeの差分時に正面だけはズレなく見えるように UVを反転させておく
					if( ( pt.unique & 0x00000001u << 16 ) == (uint)0 ) { u.x = one_uv.x; v.x = zero_uv.x; } else { u.x = zero_uv.x; v.x = one_uv.x; }
					if( ( pt.unique & 0x00000001u << 17 ) == (uint)0 ){ u.y = one_uv.y; v.y = zero_uv.y; } else { u.y = zero_uv.y; v.y = one_uv.y; }
					// ポジションを反映.
					if( use_emit_parent )
					{
						// With an emit parent, the local position is scaled by the emitter scale
						// before rotation.
						zwork.x = pt.pos.x * scl.x;
						zwork.y = pt.pos.y * scl.y;
						zwork.z = pt.pos.z * scl.z;
					}
					else zwork = pt.pos;
					rot.GetRotate( out zwork, ref zwork );
					zwork.x += ofs.x; zwork.y += ofs.y; zwork.z += ofs.z;

					Rot2VecBB( out rv, out uv, ref q );

					// The offset added above is removed, so SetVtxPos receives a position relative
					// to ofs.
					zwork.x -= ofs.x; zwork.y -= ofs.y; zwork.z -= ofs.z;
					// エミッタースケール反映(AutoScaleが適用されてる)
					float rv_ = quad_scale.x*scl.x;
					float uv_ = quad_scale.y*scl.y;
					// The billboard side vectors are scaled by the particle's current quad size
					// and the emitter scale.
					rv.x *= rv_; rv.y *= rv_; rv.z *= rv_;
					uv.x *= uv_; uv.y *= uv_; uv.z *= uv_;

					SetVtxPos( vtx_top, ref zwork, ref rv, ref uv );
					SetVtxUV( UVs, vtx_top, ref u, ref v );
					if( color_sw ) SetVtxColor( Colors, vtx_top, ref c );
					else SetVtxAlpha( Colors, vtx_top, ref c );
					if( --count <= 0) break;
				}
			}
		}
	}
}
