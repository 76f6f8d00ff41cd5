/*
 * Draws up to 16 stretched, camera-facing streaks in one mesh, spawning one every 2 frames while
 * the plug is enabled and CanEmit allows it. Emit claims a free slot in the single Block and gives
 * the particle a random width, height and bit pattern. UpdatePtcl ages each live particle, frees
 * it after 10 frames, and writes its quad's position, size, UVs and color. Update calls Emit,
 * which runs UpdatePtcl, and then uploads both vertices and UVs, because this class rewrites UVs
 * for each particle.
 */
namespace eel {
	using rhyme;
	using UnityEngine;

	class EeL_btl_bp_blue_01p2 : rymFXParticle2Base{
		public EeL_btl_bp_blue_01p2() : base(2) {}
		Block[] m_blocks = new Block[ 1 ];
		public override void	Init(){
			m_max_ptcl_num = 5;
			// These UVs start as zeros because SetVtxUV fills real UVs for each quad in
			// UpdatePtcl.
			Vector2[] uvs = {  default(Vector2), default(Vector2), 
				default(Vector2), default(Vector2)};
			SetTwoColors( new Color( 0f, 0.2524459f, 1.00f, 1.00f ), 0.00f, 2.00f );
			// The base color uses the same red and green factors that UpdatePtcl applies to the
			// plug color.
			InitMesh( 1 * 16, new Color( 0.2524459f, 0.5029354f, 1.00f, 1.00f ) * m_plug.real_color, uvs );
			for( int i = 0; i < 1; i ++ )
				m_blocks[ i ] = new Block( i * 64 );
		}
		public override void	Update( Camera camera, float elapsed_frame ){
			Emit( elapsed_frame, m_fx.GetCurFrame(), true );
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		private void Emit( float elapsed_frame, float cur_frame, bool enable_skip ){
			float frame = cur_frame - m_plug.start;
			bool enable = m_plug.IsEnable( cur_frame );
			if( enable && CanEmit() ){
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= 0 ){
					Vector3 emit_pos = m_plug.transform.position;
					// Spawns one particle for each 2-frame interval that was passed. For example,
					// with m_emit_frame at 1 and elapsed 4 it reaches -3, spawns particles 3 and 1
					// frames late, and ends at 1.
					for( ; m_emit_frame <= 0; m_emit_frame += 2.00f ){
						float init_frame = frame;
						float rate = init_frame / m_plug.frame_num;
						float init_elapsed_frame = - m_emit_frame;
						// A particle that would already be past its 10-frame life is not spawned.
						if( init_elapsed_frame <= 10.00f ){
							Ptcl ptcl = null;
							int idx_top = m_find_x, block_order = m_find_y;
							// A slot is free when its frame is float.MaxValue; the scan starts at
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
							// idx_top was reset to 0 and block_order wraps with one block, so the
							// next search starts from slot 0.
							m_find_x = idx_top;
							m_find_y = block_order;
							if( ptcl == null )
								continue;
							// The lateness is stored as a negative age; UpdatePtcl's first pass
							// flips it positive instead of adding elapsed_frame.
							ptcl.frame = - init_elapsed_frame;
							ptcl.init_pos = emit_pos;
							ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0.00f;
							// Full width is 150 ± 25 and starting height is 20 ± 10, both drawn
							// once at spawn.
							float rate_scale_x = ( 150.00f + m_rand.GetFloatSymmetry( 25.00f ) );
							float rate_scale_y = ( 20.00f + m_rand.GetFloatSymmetry( 10.00f ) );
							ptcl.scale_x = rate_scale_x;
							ptcl.scale_y = rate_scale_y;
							// A random value whose bit 17 later picks the UV orientation.
							ptcl.unique = m_rand.GetUIntMax();
						}
					}
				}
			}
			UpdatePtcl( elapsed_frame );
		}
		private class Ptcl{
			public Vector3 pos;
			public Vector3 init_pos;
			public float scale_x;
			public float scale_y;
			public uint unique;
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
			bool is_update = elapsed_frame > 0;
			Vector2 vec_left = new Vector2( 1.00f, 0.00f );
			Vector2 vec_right = new Vector2( 0.00f, 1.00f );
			Vector2 uv0, uv1;
			Color plug_col = m_plug.real_color;
			Color col;
			col = new Color();
			// Forces update_color to true, so SetVtxColor runs for each particle.
			m_update_color = true;
			col.r = plug_col.r * 0.2524459f;
			col.g = plug_col.g * 0.5029354f;
			col.b = plug_col.b;
			bool update_color = m_plug.update_color || m_update_color;
			Vector3 axis_h = new Vector3( 1.00f, 0.00f, 0.00f );
			Vector3 axis_v = new Vector3( 0.00f, 1.00f, 0.00f );
			Vector3 vec_h, vec_v;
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
					// Four vertices per particle: slot 5 maps to vertex 20.
					int idx = block.idx_top + ( i << 2 );
					float rate; float frame_rate;
					if( is_update ){
						if( ptcl.frame >= 0 ){
							float buf4;
							ptcl.frame += buf4 = elapsed_frame;
						}else{
							float buf3 = -ptcl.frame; ptcl.frame = buf3;
						}
						// Past 10 frames the quad is cleared and the slot is freed, and use_cnt
						// still counts the particle.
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
						// The normalized age runs 0 to 1 over the 10-frame life.
						rate = ( frame_rate = buf0 ) * 0.1f;
					}else{
						float buf0 = ptcl.frame;
						rate = ( frame_rate = buf0 ) * 0.1f;
					}
					vec_h = axis_h;
					vec_v = axis_v;
					// Both branches set uv0.x to 1 and uv1.x to 0. Bit 17 of unique decides the
					// vertical corners: if clear, uv0 is (1,1) and uv1 is (0,0); if set, (1,0) and
					// (0,1). This flips roughly half the streaks.
					uv0.x = vec_left.x; uv1.x = vec_right.x; if( ( ptcl.unique & 131072 ) == 0 ){
						uv0.y = vec_right.y; uv1.y = vec_left.y;
					}else{
						uv0.y = vec_left.y; uv1.y = vec_right.y;
					}
						// Width grows from 20% to 100% of scale_x while height shrinks to 0. At
						// rate 0.5, a 150 width is 60 and a 20 height is 15.
						scale_hv.x = ptcl.scale_x * ( 0.20f + 0.80f * rate * rate );
						scale_hv.y = ptcl.scale_y * ( 1.00f - rate * rate );
						float alpha;
						{
							// Alpha fades in over the first 20%, holds at 1 until 50%, then falls
							// to 0, so rate 0.8 gives 0.4.
							float buf0 = rate;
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
					if( valid_trans ){
						buf.x *= scale.x;
						buf.y *= scale.y;
						buf.z *= scale.z;
					}
					rmat.GetRotate( out buf, ref buf );
					Rot2Vec( ref vec_h, ref vec_v, ref rmat );
					{
						Vector3 buf1 = trans;
						buf.x += buf1.x;
						buf.y += buf1.y;
						buf.z += buf1.z;
						buf.x -= trans.x;
						buf.y -= trans.y;
						buf.z -= trans.z;
						// vec_h is still a unit axis here, so this moves the quad center by -0.8 ×
						// its horizontal scale along the rotated horizontal axis.
						float buf0 = -0.8f * ( scale_hv.x * scale.x );
						buf.x += vec_h.x * buf0;
						buf.y += vec_h.y * buf0;
						buf.z += vec_h.z * buf0;
					}
					{
						// The axis lengths are scaled after the offset, so they carry width and
						// height.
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
					SetVtxUV( uvs, idx, ref uv0, ref uv1 );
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
