/*
 * Runs a pooled quad-particle effect with a flipbook texture. Init sets up 128 quads in eight
 * blocks of 16. Each Update spawns batches, updates the particles and then copies the vertex and
 * UV arrays into the mesh. While the plug is enabled, four particles are spawned every two frames
 * in a rectangle around the plug, each living around 90 frames. Each one moves outward with an
 * eased-out speed, drifts in world space and shrinks. Its UVs step through a 4×4 atlas every two
 * frames, and random bits can mirror U and V. Slots are free when frame is float.MaxValue.
 */
using UnityEngine;

namespace eel
{
internal class EeL_btl_crumble01_km03_a04p2 :
	rhyme.rymFXParticle2Base
{
	/// <summary>
	/// Block i starts at vertex i*64, four vertices per slot.
	/// </summary>
	Block[]		m_blocks = new Block[8];

	public EeL_btl_crumble01_km03_a04p2() : base( 2 ) {}

	/// <summary>
	/// These are the lower-left corners of the 16 cells, each 0.25 square, in a 4×4 atlas, ordered
	/// left to right from the top row.
	/// </summary>
	static Vector2[]	ms_uvs = new Vector2[] {
		new Vector2( 0.000f, 0.75f ),
		new Vector2( 0.250f, 0.75f ),
		new Vector2( 0.500f, 0.75f ),
		new Vector2( 0.750f, 0.75f ),
		new Vector2( 0.000f, 0.50f ),
		new Vector2( 0.250f, 0.50f ),
		new Vector2( 0.500f, 0.50f ),
		new Vector2( 0.750f, 0.50f ),
		new Vector2( 0.000f, 0.25f ),
		new Vector2( 0.250f, 0.25f ),
		new Vector2( 0.500f, 0.25f ),
		new Vector2( 0.750f, 0.25f ),
		new Vector2( 0.000f, 0.00f ),
		new Vector2( 0.250f, 0.00f ),
		new Vector2( 0.500f, 0.00f ),
		new Vector2( 0.750f, 0.00f )
	};

	public override void Init()
	{
		m_max_ptcl_num = 120;
		InitMesh( 128, new Color( 1, 1, 1, 1 ) * m_plug.real_color, new Vector2[4] );
		for( int i = 8; --i >= 0; )
		{
			m_blocks[i] = new Block( i * 64 );
		}
	}

	public override void Update( Camera camera, float elapsed_frame )
	{
		// Simulation must finish before the arrays are handed to the mesh.
		_UpdateCoreFunc( elapsed_frame, m_fx.GetCurFrame(), true );

		m_mesh.vertices = m_verts;
		m_mesh.uv = m_uvs;
	}

	void _UpdateCoreFunc( float elapsed_frame, float cur_frame, bool enable_skip )
	{
		var l = cur_frame - m_plug.start;

		var enable_emit = m_plug.IsEnable( cur_frame );

		if( enable_emit && CanEmit() )
		{
			// Each inner pass spawns a batch and adds 2 frames. From a timer of 1 with a 5-frame
			// step, three batches are spawned (-4, -2, 0, then 2).
			m_emit_frame -= elapsed_frame;
			if( m_emit_frame <= 0 )
			{
				var root_pos = m_plug.transform.position;

				var root_rot = m_plug.transform.rotation;
				var root_rmat = new rhyme.rymMatrix3x3();
				root_rmat.FromQuaternion( ref root_rot );

				var root_scale = m_plug.transform.lossyScale;
				// A scale of exactly 1 on every axis is flagged by float.MaxValue in x, and the
				// drift vectors then skip scaling.
				if( Mathf.Abs( 1 - root_scale.x ) < 1e-06f && Mathf.Abs( 1 - root_scale.y ) < 1e-06f && Mathf.Abs( 1 - root_scale.z ) < 1e-06f ) root_scale.x = float.MaxValue;
				while( m_emit_frame <= 0 )
				{
					float frame = l;
					float ratio = frame / m_plug.frame_num;

					for( int i = 4; i > 0; i-- )
					{
						float life = 90 + m_rand.GetFloatSymmetry( 30 );
						// A particle that would already be past its life given the batch's
						// lateness is not spawned.
						var ef = -m_emit_frame;
						if( ef <= life )
						{
							Ptcl ptcl = null;
							// ptcl を確保
							int x = m_find_x;
							int y = m_find_y;
							// The search resumes at the saved cursor and wraps from block 7 to 0.
							// After 128 checks with no free slot, the particle is dropped.
							for( int k = 0; k < 128; )
							{
								var block = m_blocks[y];
								while( x < 16 )
								{
									if( block.ptcls[x].frame == float.MaxValue )
									{
										ptcl = block.ptcls[x];
										block.use_count++;
										m_active_num++;
										m_find_x = x + 1;
										m_find_y = y;
										k = 128;
										break;
									}
									x++;
									k++;
								}
								x = 0;
								if( ++y >= 8 ) y = 0;
							}
							m_find_x = x;
							m_find_y = y;

							if( ptcl != null )
							{
								ptcl.life = life;
								// The negative lateness is turned into a positive age on the next
								// update.
								ptcl.frame = -ef;
								ptcl.init_pos = root_pos;

								// This is a per-frame velocity of (0, 0.04, -0.04) in plug space,
								// rotated to world space and scaled by world scale.
								root_rmat.GetRotate( out ptcl.fv0, 0, 0.04f, -0.04f );
								if( root_scale.x != float.MaxValue )
								{
									ptcl.fv0.x *= root_scale.x;
									ptcl.fv0.y *= root_scale.y;
									ptcl.fv0.z *= root_scale.z;
								}

								// 加速力は ワールド回転を反映して、ワールドスケーリングを反映
								root_rmat.GetRotate( out ptcl.fv1, 0, -0.002f, 0 );
								if( root_scale.x != float.MaxValue )
								{
									ptcl.fv1.x *= root_scale.x;
									ptcl.fv1.y *= root_scale.y;
									ptcl.fv1.z *= root_scale.z;
								}

								// 放出位置
								ptcl.pos.x = m_rand.GetFloatSymmetry( 3.75f );
								ptcl.pos.y = m_rand.GetFloatSymmetry( 1.25f );
								ptcl.pos.z = 0;

								// 放出時の向き
								float rot_z = m_rand.GetFloatSymmetry( Mathf.PI * 2 );
								rhyme.rymUtil.QuaternionZXY( out ptcl.rot, rot_z, 0, 0 );

								// 初速度
								ptcl.speed = ptcl.pos;
								ptcl.speed.Normalize();
								rhyme.rymUtil.RotateZXY( ref ptcl.speed,
									m_rand.GetFloatSymmetry( Mathf.PI / 6 ),
									m_rand.GetFloatSymmetry( Mathf.PI / 6 ),
									m_rand.GetFloatSymmetry( Mathf.PI / 6 ) );

								// x, y スケール
								float scale_x = 0.25f + m_rand.GetFloatSymmetry( 0.125f );
								float scale_y = 0.25f + m_rand.GetFloatSymmetry( 0.125f );
								ptcl.scale_x = scale_x;
								ptcl.scale_y = scale_y;

								ptcl.unique = m_rand.GetUIntMax();
							}
						}
					}

					m_emit_frame += 2;
				}
			}
		}

		// パーティクル情報の更新
		UpdatePtcls( elapsed_frame );
	}

	void UpdatePtcls( float elapsed_frame )
	{
		// 初期回転の逆回転は、カメラのワールド回転となる
		Vector3 cam_pos;
		Vector3 cam_side_dir;
		Vector3 cam_vert_dir;
		Vector3 cam_scale;
		Quaternion cam_backward_rot;
		rhyme.rymMatrix3x3 cam_backward_rmat;
		bool trs =
			GetTRS( out cam_pos, out cam_backward_rot, out cam_scale,
					out cam_backward_rmat,
					out cam_side_dir, out cam_vert_dir, out cam_vert_dir );

		// Zero or negative elapsed time redraws particles without ageing them.
		bool enable_frame_update = ( elapsed_frame > 0 );

		Vector2 a = new Vector2( 0, 0 );
		Vector2 b = new Vector2( 1, 1 );
		Vector2 uv0uv1 = new Vector2();
		Vector2 uv2uv3 = new Vector2();

		var color = new Color(
			m_plug.real_color.r,
			m_plug.real_color.g,
			m_plug.real_color.b,
			m_plug.real_color.a
		);
		bool update_color = ( m_plug.update_color || m_update_color );

		var qt = new Quaternion();
		var vec_scale = new Vector3( 1, 1, 1 );
		// uvs 配列を直接操作↓
		var uvs = m_uvs;
		var colors = m_colors;
		foreach( var block in m_blocks )
		{
			if( block == null ) break;
			if( block.use_count <= 0 ) continue;

			// The downward scan stops once the block's live particles are all handled.
			int count = block.use_count;
			for( int j = 15; j >= 0; j-- )
			{
				var ptcl = block.ptcls[j];
				if( ptcl.frame == float.MaxValue ) continue;

				// パーティクルの頂点配列上での先頭のインデックス
				int top = block.idx_top + ( j << 2 );

				float current_ratio;
				// frame を進める
				if( enable_frame_update )
				{
					float frame;
					if( ptcl.frame >= 0 )
					{
						frame = elapsed_frame;
						ptcl.frame += frame;
					}
					else
					{
						frame = -ptcl.frame;
						ptcl.frame = frame;
					}
					// An expired particle has its vertices cleared, its slot freed and its
					// counters decremented.
					if( ptcl.frame > ptcl.life )
					{
						// パーティクル消滅
						ClearVtx( top );
						ptcl.frame = float.MaxValue;

						block.use_count--;
						m_active_num--;

						if( --count == 0 ) break;
						continue;
					}

					current_ratio = ( ptcl.frame ) / ( ptcl.life );

						float frame_z;
						float ratio = current_ratio;


						// ratio becomes 1-(1-r)², so each frame moves 0.04*(1-r)²: 0.04 at birth,
						// 0.01 at half life and 0 at the end.
						ratio = -ratio*(ratio-2);
						frame_z = 0.04f + ( -0.04f ) * ( ratio );
						frame *= frame_z;

					ptcl.pos.x += ptcl.speed.x * frame;
					ptcl.pos.y += ptcl.speed.y * frame;
					ptcl.pos.z += ptcl.speed.z * frame;
				}
				else
				{
					current_ratio = ( ptcl.frame ) / ( ptcl.life );
				}

				// この回転は plug の向きを正面としたものになっている
				qt = ptcl.rot;

				// params
				float scale_x, scale_y;
				{
					float ratio = current_ratio;


						// Size is 1, then 0.8 at half life, then 0.2 at the end.
						ratio = ratio * ratio;
						scale_x = 1 + ( -0.8f ) * ( ratio );
						scale_y = 1 + ( -0.8f ) * ( ratio );

				}

				vec_scale.x = ptcl.scale_x * scale_x;
				vec_scale.y = ptcl.scale_y * scale_y;

				// Bits 16 and 17 mirror U and V, and the flipbook code below branches on the same
				// bits.
				if( ( ptcl.unique & ( 1 << 16 ) ) == 0 )
				{
					uv2uv3.x = b.x;
					uv0uv1.x = a.x;
				}
				else
				{
					uv2uv3.x = a.x;
					uv0uv1.x = b.x;
				}
				if( ( ptcl.unique & ( 1 << 17 ) ) == 0 )
				{
					uv2uv3.y = b.y;
					uv0uv1.y = a.y;
				}
				else
				{
					uv2uv3.y = a.y;
					uv0uv1.y = b.y;
				}

				// One cell every 2 frames, 32 frames per loop; older ages wrap. At age 40, 1.25
				// wraps to 0.25, which gives cell 3.
				float uv_idx = ( ptcl.frame ) * 0.03125f;
				if( uv_idx > 1 ) uv_idx %= 1;
				// Multiplying by 15.999 keeps the index at 15 or below when uv_idx is exactly 1.
				uint uv_idx_1 = (uint)( 15.999f * uv_idx );
				if( ( ptcl.unique & ( 1 << 16 ) ) == 0 )
				{
					// Without mirroring, cell 3 at (0.75, 0.75) gives U and V running from 0.75 to
					// 1.0.
					uv2uv3.x = uv2uv3.x - ( 1 - ms_uvs[uv_idx_1].x ) + 0.25f;
					uv0uv1.x = uv2uv3.x - 0.25f;
				}
				else
				{
					uv0uv1.x = uv0uv1.x + ms_uvs[uv_idx_1].x;
					uv2uv3.x = uv0uv1.x + 0.25f;
				}
				if( ( ptcl.unique & ( 1 << 17 ) ) == 0 )
				{
					uv2uv3.y = uv2uv3.y - ( 1 - ms_uvs[uv_idx_1].y ) + 0.25f;
					uv0uv1.y = uv2uv3.y - 0.25f;
				}
				else
				{
					uv0uv1.y = uv0uv1.y + ms_uvs[uv_idx_1].y;
					uv2uv3.y = uv0uv1.y + 0.25f;
				}

				Vector3 pos;
				if( trs )
				{
					pos.x = ptcl.pos.x * cam_scale.x;
					pos.y = ptcl.pos.y * cam_scale.y;
					pos.z = ptcl.pos.z * cam_scale.z;
				}
				else
				{
					pos = ptcl.pos;
				}
				// The local position is rotated by the camera matrix, then moved to world space
				// for the drift terms below.
				cam_backward_rmat.GetRotate( out pos, ref pos );
				pos.x += cam_pos.x;
				pos.y += cam_pos.y;
				pos.z += cam_pos.z;
					{
						float frame = ptcl.frame;
						pos.x += frame * ptcl.fv0.x;
						pos.y += frame * ptcl.fv0.y;
						pos.z += frame * ptcl.fv0.z;
					}

					{
						float frame = ptcl.frame;
						// Summing 1 through frame applies a constant per-frame acceleration; age
						// 10 adds 55 × fv1.
						float frame_s = frame * ( 0.5f ) * ( frame + 1 );
						pos.x += frame_s * ptcl.fv1.x;
						pos.y += frame_s * ptcl.fv1.y;
						pos.z += frame_s * ptcl.fv1.z;
					}
				// The quad's axes come from the particle's rotation and are then scaled by its
				// size and cam_scale.
				Rot2VecBB( out cam_side_dir, out cam_vert_dir,
					ref qt );
				pos.x -= cam_pos.x;
				pos.y -= cam_pos.y;
				pos.z -= cam_pos.z;

				float x = vec_scale.x * cam_scale.x;
				float y = vec_scale.y * cam_scale.y;

				cam_side_dir.x *= x;
				cam_side_dir.y *= x;
				cam_side_dir.z *= x;

				cam_vert_dir.x *= y;
				cam_vert_dir.y *= y;
				cam_vert_dir.z *= y;

				// top is idx_top plus four per slot; slot 3 of block 1 writes vertices 76–79.
				SetVtxPos( top, ref pos, ref cam_side_dir, ref cam_vert_dir );

				SetVtxUV( uvs, top, ref uv2uv3, ref uv0uv1 );
				if( update_color ) SetVtxColor( colors, top, ref color );

				if( --count == 0 ) break;
			}
		}
	}
	/// <summary>
	/// A free slot holds float.MaxValue in frame, a just-emitted one a negative lateness, and a
	/// live one its age.
	/// </summary>
	class Ptcl
	{
		public float frame = float.MaxValue;
		public Vector3 pos;
		public Vector3 init_pos;
		public float life;
		public Vector3 speed;
		public Quaternion rot;
		public float scale_x;
		public float scale_y;
		public uint unique;
		public Vector3 fv0;
		public Vector3 fv1;
	}
	class Block
	{
		public int use_count;
		public int idx_top;
		public Ptcl[] ptcls = new Ptcl[ 16 ];
		public Block( int idx )
		{
			idx_top = idx;
			for( int i = 16; --i >= 0; )
			{
				ptcls[i] = new Ptcl();
			}
		}
	}
}
}
