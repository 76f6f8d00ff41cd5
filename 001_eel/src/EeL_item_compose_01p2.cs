/*
 * Emits a flash: every 4 frames a square billboard of about 150 units appears at the plug's origin
 * with a random rotation and random texture mirroring, living 8 frames. EeL claims a free slot of
 * the single 16-slot block and seeds rotation, size and a random bit pattern. CalcParticle ages
 * each live slot, swells the quad to full size at mid-life and back, and shifts its color. It
 * takes the quad's axes from the stored rotation rather than the camera.
 */
namespace eel
{
	using UnityEngine;
	using rhyme;

	internal class EeL_item_compose_01p2 : rymFXParticle2Base
	{
		/// <summary>
		/// rot is fixed at spawn and reused every frame; bits 16 and 17 of unique pick the texture
		/// flips.
		/// </summary>
		class Ptcl
		{
			public Vector3	pos;
			public Vector3	init_pos;
			public float	frame = float.MaxValue;
			public Quaternion	rot;
			public float	scale_x, scale_y;
			public uint		unique;
		}

		class Block
		{
			public int		use_count;
			public int		idx_top;
			public Ptcl[]		ptcls = new Ptcl[16];

			// Constructor
			public Block( int idx )
			{
				idx_top = idx;
				for( int i=0; i<16; i++ ) ptcls[i] = new Ptcl();
			}
		}



		private Block[]			m_blocks = new Block[1];


		// Constructor
		public EeL_item_compose_01p2() : base(2) {}

		//------------------------------------------------
		/*! @brief 初期化
		*/
		public override void Init()
		{
			m_max_ptcl_num = 2;

			Vector2[] uvs = new Vector2[] { new Vector2(), new Vector2(), new Vector2(), new Vector2(), };
			InitMesh( 16, new Color(1,1,1,1) * m_plug.real_color, uvs );

			for( int i=0; i<1; i++ ) m_blocks[i] = new Block( i * 64 );
		}

		//------------------------------------------------
		/*! @brief 更新

		@param[in]	camera			カメラの参照。
		@param[in]	elapsed_frame	経過フレーム数。
		*/
		public override void Update( Camera camera, float elapsed_frame )
		{
			EeL( elapsed_frame, m_fx.GetCurFrame(), true );

			m_mesh.vertices = m_verts;
			// UVs differ per particle, so they are pushed each frame with the vertices.
			m_mesh.uv = m_uvs;
		}

		//------------------------------------------------
		private void EeL( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			float elapsed = cur_frame - m_plug.start;
			bool is_enable = m_plug.IsEnable( cur_frame );

			if( is_enable && CanEmit() ) {
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= 0 ) {
					Vector3 pos = m_plug.transform.position;
					
					// Interval 4 frames, life 8; a particle whose carried-over age already exceeds
					// 8 is skipped.
					for( ; m_emit_frame <= 0f; m_emit_frame += 4.0f ) {
						float tmp0 = elapsed;
						float ratio = tmp0 / m_plug.frame_num;

						float lifetime;
						{
							lifetime = -m_emit_frame;
							if (lifetime > 8.0f)
								continue;
						}

						Ptcl p1 = null;
						int x1 = m_find_x, y1 = m_find_y;
						for( int j=16; j>0; ) {
							Block b = m_blocks[y1];
							for( ; x1<16; x1++ ) {
								if( b.ptcls[x1].frame == float.MaxValue ) {
									p1 = b.ptcls[x1]; b.use_count++; m_active_num++;
									m_find_x = x1+1; m_find_y = y1; j = 0;
									break;
								}
								j--;
							}
							x1 = 0; if( ++y1 >= 1 ) y1 = 0;
						}
						m_find_x = x1; m_find_y = y1;
						if( p1 == null ) continue;

						{
							p1.frame = -lifetime;
							p1.init_pos = pos;
							p1.pos.x = p1.pos.y = p1.pos.z = 0;
							float angle;
							// A random angle within ±2π, with the other two angles zero, builds
							// the particle's fixed rotation.
							angle = m_rand.GetFloatSymmetry( (6.283185f) );
							rymUtil.QuaternionZXY( out p1.rot, angle, 0, 0 );
							// 拡大
							float x, y;
							// One offset is shared by both axes, so the quad stays square at 150 ±
							// 20 units.
							float rand_ofs = m_rand.GetFloatSymmetry( 20 );
							x = 150 + rand_ofs;
							y = 150 + rand_ofs;
							p1.scale_x = x; p1.scale_y = y;
							p1.unique = m_rand.GetUIntMax();
						}
					}
				}
			}

			CalcParticle( elapsed_frame );
		}
	
		//------------------------------------------------
		private void CalcParticle( float elapsed_frame )
		{
			// マトリクスの計算。
			Vector3 trans; Quaternion ii_quat; Vector3 scale; rymMatrix3x3 scale_mat;
			Vector3 pos; Vector3 right; Vector3 up;
			bool has_trs = GetTRS( out trans, out ii_quat, out scale, out scale_mat, out pos, out right, out up );
			
			bool is_dt_plus = (elapsed_frame>0);

			Vector2 uv_left = new Vector2(0,0);
			Vector2 uv_right = new Vector2(1,1);
			Vector2 uv1 = new Vector2();
			Vector2 uv2 = new Vector2();

			Color inst_color = m_plug.real_color;
			Color f1;
			{
				m_update_color = true;

				// Red and alpha never vary with age, so they are set once from the plug color
				// before the loop.
				f1.r = inst_color.r;
				f1.a = inst_color.a;
			}

			Quaternion quat1;
			Vector3 scale1 = new Vector3(1,1,1);
			Vector2[] tm_uvs = m_uvs;
			Color[] tm_colors = m_colors;;

			foreach( Block b in m_blocks ) {
				if( b == null ) break;
				if( b.use_count <= 0 ) continue;

				int use_count = b.use_count;
			for( int i=15; i>=0; i-- ) {
				Ptcl p = b.ptcls[i];
				if( p.frame == float.MaxValue ) continue;
				int idx = b.idx_top + (i<<2);

				// パーティクルの生存確認。
				float ratio;	// 寿命に対する経過率。
				{
					float tmp0;
					if( is_dt_plus ) {
						if( p.frame >= 0 ) {
							tmp0 = elapsed_frame;
							p.frame += tmp0;
						}
						else {
							tmp0 = -p.frame;
							p.frame = tmp0;
						}
						// Past 8 frames the quad is cleared and the slot freed; otherwise ratio =
						// age/8.
						if( p.frame > 8 ) {
							ClearVtx( idx );
							p.frame = float.MaxValue;
							b.use_count--; m_active_num--;
							if( --use_count == 0 ) break;
							continue;
						}
						tmp0 = p.frame;
						ratio = tmp0 * 0.125f;
					}
					else {
						tmp0 = p.frame;
						ratio = tmp0 * 0.125f;
					}
				}

				quat1 = p.rot;

				// 大きさ確定。
				{
					float x, y;
					float tmp1 = ratio;
					// Size swells from 0.8 to 1 over the first half of life and shrinks back to
					// 0.8; r = 0.25 gives 0.9, or 135 units for a 150 seed.
					if (tmp1 < 0.5f) {
						tmp1 *= 2;
						x = 0.8f + 0.2f * tmp1;
						y = 0.8f + 0.2f * tmp1;
					} else {
						tmp1 = (tmp1 - 0.5f) * 2;
						x = 1 + -0.2f * tmp1;
						y = 1 + -0.2f * tmp1;
					}
					scale1.x = p.scale_x * x;
					scale1.y = p.scale_y * y;
				}

				// 色計算
				{
					float t = ratio;
					// Ease-out 2r - r² drives green from about 0.88 to 0.75 and blue from 1 to
					// about 0.5 of the plug color.
					t = -t * (t-2);
					f1.g = inst_color.g * (0.878669f + -0.125244f * t);
					f1.b = inst_color.b * (1f + -0.497065f * t);
				}

				// UV確定。
				if( (p.unique&0x00010000)==0 ) {
					uv1.x = uv_right.x;
					uv2.x = uv_left.x;
				} else {
					uv1.x = uv_left.x;
					uv2.x = uv_right.x;
				}

				if( (p.unique&0x00020000)==0 ) {
					uv1.y = uv_right.y;
					uv2.y = uv_left.y;
				} else {
					uv1.y = uv_left.y;
					uv2.y = uv_right.y;
				}

				// VertPos作成。
				{
					// パーティクルローカルのポジション。m_plug.transformに対して。
					if( has_trs ) {
						// Scale考慮。
						pos.x = p.pos.x * scale.x;
						pos.y = p.pos.y * scale.y;
						pos.z = p.pos.z * scale.z;
					} else
						pos = p.pos;
						
					// Runs for both branches despite the indentation.
					scale_mat.GetRotate( out pos, ref pos );

					pos.x += trans.x;
					pos.y += trans.y;
					pos.z += trans.z;

					{
						// The quad's right and up axes come from Rot2VecBB applied to the
						// particle's stored rotation.
						Rot2VecBB( out right, out up, ref quat1 );
					}
					pos.x -= trans.x;
					pos.y -= trans.y;
					pos.z -= trans.z;
				}

				// 大きさの考慮。
				{
					float tmp0, tmp1;
					// Extents combine the particle size with the plug scale from GetTRS.
					tmp0 = scale1.x * scale.x;
					tmp1 = scale1.y * scale.y;
					right.x = right.x * tmp0;
					right.y = right.y * tmp0;
					right.z = right.z * tmp0;
					up.x = up.x * tmp1;
					up.y = up.y * tmp1;
					up.z = up.z * tmp1;
				}
				SetVtxPos( idx, ref pos, ref right, ref up );
				rymFXParticle2Base.SetVtxUV( tm_uvs, idx, ref uv1, ref uv2 );
				rymFXParticle2Base.SetVtxColor( tm_colors, idx, ref f1 );

				if( --use_count == 0 ) break;
			}/* for( パーティクル数分) */
			}/* foreach( Block ) */
		}
	}
}
