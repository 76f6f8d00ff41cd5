/*
 * Draws a short-lived effect as up to 16 camera-facing quads in one mesh. Emit spawns one particle
 * every 5 frames while the plug is enabled and CanEmit allows it, claiming a free slot in the
 * single 16-slot Block. UpdatePtcl then ages each live particle, frees it once it is older than 10
 * frames, and writes its quad's position, size and color into the shared vertex and color arrays.
 * Update must run Emit, which ends by calling UpdatePtcl, before copying m_verts to the mesh, so
 * the uploaded vertices match this frame.
 */
namespace eel {
	using rhyme;
	using UnityEngine;

	class EeL_btl_bp_blue_01p1 : rymFXParticle2Base{
		public EeL_btl_bp_blue_01p1() : base(1) {}
		Block[] m_blocks = new Block[ 1 ];
		public override void	Init(){
			m_max_ptcl_num = 2;
			Vector2[] uvs = {  new Vector2( 0.00f, 0.00f ), new Vector2( 1.00f, 0.00f ), 
				new Vector2( 0.00f, 1.00f ), new Vector2( 1.00f, 1.00f )};
			SetTwoColors( new Color( 0f, 0.2524459f, 1.00f, 1.00f ), 0.00f, 2.00f );
			// Sized for 16 particles, matching the 16 slots of the one Block. The base color uses
			// the same red and green factors that UpdatePtcl applies to the plug color.
			InitMesh( 1 * 16, new Color( 0.2524459f, 0.5029354f, 1.00f, 1.00f ) * m_plug.real_color, uvs );
			// Each block's vertex offset is its index times 64, that is 16 particles × 4 vertices.
			for( int i = 0; i < 1; i ++ )
				m_blocks[ i ] = new Block( i * 64 );
		}
		public override void	Update( Camera camera, float elapsed_frame ){
			Emit( elapsed_frame, m_fx.GetCurFrame(), true );
			m_mesh.vertices = m_verts;
		}
		private void Emit( float elapsed_frame, float cur_frame, bool enable_skip ){
			float frame = cur_frame - m_plug.start;
			bool enable = m_plug.IsEnable( cur_frame );
			if( enable && CanEmit() ){
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= 0 ){
					Vector3 emit_pos = m_plug.transform.position;
					// This is a catch-up loop: m_emit_frame counts down to the next spawn, and one
					// particle is spawned for each 5-frame interval that was passed. For example,
					// at 2 with elapsed 8 it becomes -6, spawns particles 6 and 1 frames late, and
					// then settles at 4.
					for( ; m_emit_frame <= 0; m_emit_frame += 5.00f ){
						float init_frame = frame;
						float rate = init_frame / m_plug.frame_num;
						float init_elapsed_frame = - m_emit_frame;
						// A particle that would already be past its 10-frame life is not spawned.
						if( init_elapsed_frame <= 10.00f ){
							Ptcl ptcl = null;
							int idx_top = m_find_x, block_order = m_find_y;
							// A slot is free when its frame is float.MaxValue. The scan starts at
							// the stored position and wraps around the blocks.
							for( int block_find_cnt = 1 * 16; block_find_cnt > 0; block_find_cnt -- ){
								Block block = m_blocks[ block_order ];
								for( ; idx_top < 16; idx_top ++ ){
									if( block.ptcls[ idx_top ].frame == float.MaxValue ){
										ptcl = block.ptcls[ idx_top ];
										block.use_count ++;
										m_active_num ++;
										m_find_x = idx_top + 1;
										m_find_y = block_order;
										block_find_cnt = 0;
										break;
									}
								}
								idx_top = 0;
								if( ++ block_order >= 1 )
									block_order = 0;
							}
							// Stores where the scan ended. Because idx_top is reset to 0 and
							// block_order wraps with one block, the next search starts from slot
							// 0.
							m_find_x = idx_top;
							m_find_y = block_order;
							if( ptcl == null )
								continue;
							// The lateness is stored as a negative age, and UpdatePtcl's first
							// pass flips it positive instead of adding elapsed_frame. A particle
							// spawned 3 frames late therefore starts at age 3, while an on-time
							// one (0) gets elapsed_frame added.
							ptcl.frame = - init_elapsed_frame;
							ptcl.init_pos = emit_pos;
							ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0.00f;
							// Gives each particle a height base of 60 ± 10, drawn once at spawn.
							float rate_scale_y = ( 60.00f + m_rand.GetFloatSymmetry( 10.00f ) );
							ptcl.scale_y = rate_scale_y;
						}
					}
				}
			}
			UpdatePtcl( elapsed_frame );
		}
		private class Ptcl{
			public Vector3 pos;
			public Vector3 init_pos;
			public float scale_y;
			public float frame = float.MaxValue;
		}
		private class Block{
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[ 16 ];
			public Block( int idx ){
				idx_top = idx;
				for( int i0 = 0; i0 < 16; i0 ++ )
					ptcls[ i0 ] = new Ptcl();
			}
		}
		/// <summary>
		/// Walks slots 15 down to 0 and stops once it has handled as many live particles as
		/// use_count recorded.
		/// </summary>
		private void UpdatePtcl( float elapsed_frame ){
			Vector3 trans; Quaternion rot; Vector3 scale; Vector3 homo; Vector3 view; Vector3 proj;
			rymMatrix3x3 rmat; bool valid_trans = GetTRS( out trans, out rot, out scale, out rmat, out homo, out view, out proj );
			// When elapsed_frame is zero or negative, ages do not advance and nothing expires; the
			// quads are only rewritten from the current ages.
			bool is_update = elapsed_frame > 0;
			Vector3 axis_h = new Vector3( 1.00f, 0.00f, 0.00f );
			Vector3 axis_v = new Vector3( 0.00f, 1.00f, 0.00f );
			Vector3 vec_h, vec_v;
			Color plug_col = m_plug.real_color;
			Color col;
			col = new Color();
			m_update_color = true;
			col.r = plug_col.r * 0.2524459f;
			col.g = plug_col.g * 0.5029354f;
			col.b = plug_col.b;
			// m_update_color was set true just above, so this is true on every call and
			// SetVtxColor runs for each particle.
			bool update_color = m_plug.update_color || m_update_color;
			Vector3 scale_hv = new Vector3( 1.00f, 1.00f, 1.00f );
			Vector2[] uvs = m_uvs;
			Color[] cols = m_colors;
			foreach( var block in m_blocks ){
				if( block == null )
					break;
				if( block.use_count <= 0 )
					continue;
				int use_cnt = block.use_count;
				for( int i = 15; i >= 0; i -- ){
					Ptcl ptcl = block.ptcls[ i ];
					if( ptcl.frame == float.MaxValue )
						continue;
					// Each particle has four vertices, so slot 3 of block 0 maps to vertex 12.
					int idx = block.idx_top + ( i << 2 );
					float rate; float frame_rate;
					if( is_update ){
						if( ptcl.frame >= 0 ){
							float buf4;
							ptcl.frame += buf4 = elapsed_frame;
						}else{
							float buf3 = -ptcl.frame; ptcl.frame = buf3;
						}
						// Past 10 frames the quad is cleared and the slot is freed. use_cnt still
						// counts this particle, so the early exit stays correct.
						if( ptcl.frame > 10.00f ){
							ClearVtx( idx );
							ptcl.frame = float.MaxValue;
							block.use_count --;
							m_active_num --;
							if( -- use_cnt == 0 )
								break;
							continue;
						}
						float buf0 = ptcl.frame;
						// rate is the normalized age: 0 at spawn and 1 at 10 frames, so age 7
						// gives 0.7.
						rate = ( frame_rate = buf0 ) * 0.1f;
					}else{
						float buf0 = ptcl.frame;
						rate = ( frame_rate = buf0 ) * 0.1f;
					}
					vec_h = axis_h;
					vec_v = axis_v;
						float power; float power_y;
						{
							float buf0 = rate;
							// Width grows from 1 to 1.5 (height from 1 to 1.2) over the first 20%
							// of life, holds until 80%, then returns to 1. For example, rate 0.9
							// gives power 1.25 and power_y 1.1.
							if( buf0 < 0.2f ){
								buf0 *= 5.00f;
								power = ( 1.00f + 0.5f * buf0 );
								power_y = ( 1.00f + 0.2f * buf0 );
							}else if( buf0 < 0.8f ){
								buf0 = ( buf0 - 0.2f ) * 1.666667f;
								power = 1.5f;
								power_y = 1.2f;
							}else{
								buf0 = ( buf0 - 0.8f ) * 5.00f;
								power = ( 1.5f + -0.5f * buf0 );
								power_y = ( 1.2f + -0.2f * buf0 );
							}
						}
						// Width is 6 × power and height is the particle's random base × power_y;
						// both are later multiplied by the transform scale.
						scale_hv.x = ( 6.00f ) * power;
						scale_hv.y = ptcl.scale_y * power_y;
						float alpha;
						{
							float buf0 = rate;
							// Alpha fades in over the first 20%, stays at 1 until 50%, then falls
							// linearly to 0 at the end, so rate 0.7 gives 0.6.
							if( buf0 < 0.2f ){
								buf0 *= 5.00f;
								alpha = buf0;
							}else if( buf0 < 0.5f ){
								buf0 = ( buf0 - 0.2f ) * 3.333333f;
								alpha = 1.00f;
							}else{
								buf0 = ( buf0 - 0.5f ) * 2.00f;
								alpha = ( 1.00f - buf0 );
							}
						}
						col.a = plug_col.a * ( alpha );
					Vector3 buf = ptcl.pos;
					// The position was zeroed at spawn; it is scaled only when GetTRS reported a
					// valid transform, and then rotated by rmat.
					if( valid_trans ){
						buf.x *= scale.x;
						buf.y *= scale.y;
						buf.z *= scale.z;
					}
					rmat.GetRotate( out buf, ref buf );
					// The quad's axes are rotated by the same matrix first and scaled afterwards,
					// so their lengths carry width and height.
					Rot2Vec( ref vec_h, ref vec_v, ref rmat );
					{
						Vector3 buf1 = trans;
						buf.x += buf1.x;
						buf.y += buf1.y;
						buf.z += buf1.z;
						buf.x -= trans.x;
						buf.y -= trans.y;
						buf.z -= trans.z;
					}
					{
						float buf0 = scale_hv.x * scale.x;
						float buf1 = scale_hv.y * scale.y;
						vec_h.x *= buf0;
						vec_h.y *= buf0;
						vec_h.z *= buf0;
						vec_v.x *= buf1;
						vec_v.y *= buf1;
						vec_v.z *= buf1;
					}
					SetVtxPos( idx, ref buf, ref vec_h, ref vec_v );
					if( update_color ){
						SetVtxColor( cols, idx, ref col );
					}else{
						SetVtxAlpha( cols, idx, ref col );
					}
					// Once every particle counted for this block has been handled, the remaining
					// empty slots are skipped.
					if( -- use_cnt == 0 )
						break;
				}
			}
		}
	}
}
