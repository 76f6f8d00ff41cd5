/*
 * Runs a pooled quad-particle effect. Init sets up 96 quads in six blocks of 16. Each Update runs
 * emission, then ages, moves, kills and re-vertexes the live particles, then copies the vertex and
 * UV arrays into the mesh. While the plug is enabled, a batch of six particles is spawned every
 * two frames inside a rectangle around the plug. Each particle flies outward with a random tilt,
 * drifts by a world-space velocity and constant acceleration, and shrinks until its life of around
 * 45 frames ends. A slot is free when its frame is float.MaxValue.
 */
using UnityEngine;

namespace eel
{
internal class EeL_btl_crumble01_km03_a04p1 :
	rhyme.rymFXParticle2Base
{
	/// <summary>
	/// Each block owns 64 consecutive vertices, four per slot, so block i starts at vertex i*64
	/// (block 2 at 128).
	/// </summary>
	Block[]		m_blocks = new Block[6];

	public EeL_btl_crumble01_km03_a04p1() : base( 1 ) {}

	public override void Init()
	{
		m_max_ptcl_num = 90;
		// The 0.502935 grey tint matches the colour UpdatePtcls writes, so rewritten colours equal
		// the initial ones.
		InitMesh( 96, new Color( 0.502935f, 0.502935f, 0.502935f, 1 ) * m_plug.real_color, new Vector2[4] );
		for( int i = 6; --i >= 0; )
		{
			m_blocks[i] = new Block( i * 64 );
		}
	}

	public override void Update( Camera camera, float elapsed_frame )
	{
		// Emission and simulation must finish before the arrays go to the mesh, or the mesh would
		// show stale vertices.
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
			// Each inner pass spawns one batch and adds 2 back to the timer. From a timer of 1
			// with a 5-frame step, the timer goes -4, -2, 0 and then 2, so three batches are
			// spawned.
			m_emit_frame -= elapsed_frame;
			if( m_emit_frame <= 0 )
			{
				var root_pos = m_plug.transform.position;

				var root_rot = m_plug.transform.rotation;
				var root_rmat = new rhyme.rymMatrix3x3();
				root_rmat.FromQuaternion( ref root_rot );

				var root_scale = m_plug.transform.lossyScale;
				// When the scale is 1 on every axis, float.MaxValue is stored in x as a flag so
				// the drift vectors are not multiplied by it.
				if( Mathf.Abs( 1 - root_scale.x ) < 1e-06f && Mathf.Abs( 1 - root_scale.y ) < 1e-06f && Mathf.Abs( 1 - root_scale.z ) < 1e-06f ) root_scale.x = float.MaxValue;
				while( m_emit_frame <= 0 )
				{
					float frame = l;
					float ratio = frame / m_plug.frame_num;

					for( int i = 6; i > 0; i-- )
					{
						float life = 45 + m_rand.GetFloatSymmetry( 15 );
						// ef is how late this batch is; a particle whose life is shorter than that
						// would be dead on arrival, so it is skipped.
						var ef = -m_emit_frame;
						if( ef <= life )
						{
							Ptcl ptcl = null;
							// ptcl を確保
							int x = m_find_x;
							int y = m_find_y;
							for( int k = 0; k < 96; )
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
										k = 96;
										break;
									}
									x++;
									k++;
								}
								x = 0;
								if( ++y >= 6 ) y = 0;
							}
							m_find_x = x;
							m_find_y = y;

							if( ptcl != null )
							{
								ptcl.life = life;
								// A negative frame holds the lateness, and the next update turns
								// it into a positive age.
								ptcl.frame = -ef;
								ptcl.init_pos = root_pos;

								// The plug-space velocity (0, 0.04, -0.04) per frame is rotated
								// into world space and scaled by world scale unless that scale is
								// 1.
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
								ptcl.pos.y = m_rand.GetFloatSymmetry( 1 );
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

		// With no positive elapsed time, particles are redrawn at their current age without
		// moving.
		bool enable_frame_update = ( elapsed_frame > 0 );

		Vector2 a = new Vector2( 0, 0 );
		Vector2 b = new Vector2( 1, 1 );
		Vector2 uv0uv1 = new Vector2();
		Vector2 uv2uv3 = new Vector2();

		var color = new Color(
			m_plug.real_color.r * 0.502935f,
			m_plug.real_color.g * 0.502935f,
			m_plug.real_color.b * 0.502935f,
			m_plug.real_color.a
		);
		bool update_color = ( m_plug.update_color || m_update_color );

		var qt = new Quaternion();
		var vec_scale = new Vector3( 1, 1, 1 );
		var uvs = m_uvs;
		var colors = m_colors;
		foreach( var block in m_blocks )
		{
			if( block == null ) break;
			if( block.use_count <= 0 ) continue;

			// Slots are scanned from 15 down, and count ends the scan once every live particle in
			// the block is handled.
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
					// For example, frame -2 becomes age 2, while age 10 with elapsed 1.5 becomes
					// 11.5.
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
					// An expired particle has its quad cleared and its slot freed, and both live
					// counters are kept in step.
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

					frame *= 0.04f;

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


						// Size is 1 at birth, 0.8 at half life (1-0.8*0.25) and 0.2 at the end.
						ratio = ratio * ratio;
						scale_x = 1 + ( -0.8f ) * ( ratio );
						scale_y = 1 + ( -0.8f ) * ( ratio );

				}

				vec_scale.x = ptcl.scale_x * scale_x;
				vec_scale.y = ptcl.scale_y * scale_y;

				// Bits 16 and 17 of the random value swap the 0 and 1 ends of U and of V, which
				// mirrors the texture.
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
				// The local position is rotated and moved to world space so the world drift can be
				// added; cam_pos is subtracted again afterwards.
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
						// frame*(frame+1)/2 sums 1 through frame, which is the offset from a
						// per-frame acceleration; at age 10 it gives 55 × fv1.
						float frame_s = frame * ( 0.5f ) * ( frame + 1 );
						pos.x += frame_s * ptcl.fv1.x;
						pos.y += frame_s * ptcl.fv1.y;
						pos.z += frame_s * ptcl.fv1.z;
					}
				// The quad's axes come from the particle's rotation and are stretched by its size
				// and cam_scale.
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

				SetVtxPos( top, ref pos, ref cam_side_dir, ref cam_vert_dir );

				SetVtxUV( uvs, top, ref uv2uv3, ref uv0uv1 );
				if( update_color ) SetVtxColor( colors, top, ref color );

				if( --count == 0 ) break;
			}
		}
	}
	/// <summary>
	/// frame is float.MaxValue while the slot is free, negative just after emission, and otherwise
	/// the particle's age.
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
