/*
 * Defines a particle effect script and three of its particle layers, each of which draws its
 * particles as quads in a shared mesh. The script passes the packed string B to the base class's
 * _init, and its factory O builds a layer object for each index from 0 to 3. On each Update, a
 * layer runs E, which spawns particles into free pool slots on a fixed frame interval and
 * back-dates them by any overshoot. E then calls P, which ages every live particle, frees expired
 * ones and writes their vertex positions, colours and (for p1 and p2) UVs. Each layer then copies
 * those arrays into the mesh.
 */
using UnityEngine;
using rhyme;

namespace eel
{
[AddComponentMenu("EeL/EeL_btl_shot_normal_01")]
public class EeL_btl_shot_normal_01 : rhyme.rymFXScript
{
	/// <summary>
	/// Packed setup data for the effect, handed unchanged to the base class in IS; the code here
	/// never reads it directly.
	/// </summary>
	private static string B="BAMxAAMyAAM0AAMzAAI0AAIzAAI0AAIzAAdlZl9sb2NrX2IAB2VmX2ZsYXJlX2QAB2VmX3NvbmljX2EAB2VmX3NvbmljX2MAHgAAAAAAAAAeAAAAAgAAAAAAAAAAAAAAAAAAAAAAgD8LAAAA/////wAAAAAAAAEAECcFAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAAAAAAAAAAAAAABAnAQAAAAAAAACAPwAAAAACAAAAECcAAAAAAADBqio+AAAAAAAAAADgLgEAqC8AAAAAAAAWTgAAFk4AABAnAAAAAAAAAACAPwAAAAAAAAAA4C4BAKgvAQAAAAAAFk4AABAnAADBqio+AAAAPwAAAAAAAAAA4C4BAKgvAgAAAAAAFk4AABAnAACfqqo+sKoqPwAAAAAAAAAA4C4BAKgvAwAAAAAAFk4AABAnAAAAAAAAAACAPwAAAAAAAAAAyDIBACwzAAAAAAAAAQAAABZOAAAWTgAAsE8BAAAAAAABAAAAAAAAAAAAgD8AAAAAAAAAAAwABgBzZV81MjQAADB1AAA=";

	/// <summary>
	/// Initialisation hook; all configuration comes from B through the base class's _init.
	/// </summary>
	protected override void IS(){base._init(B);}

	/// <summary>
	/// Factory keyed by layer index: 0 to 3 each return a new instance of the matching p0 to p3
	/// class, and any other index falls through to null. The o argument is not read.
	/// </summary>
	protected override rhyme.rymFXObject O( int I , System.Object[] o )
	{
		switch( I )
		{
		case 0: return new EeL_btl_shot_normal_01p0 () ;
		case 1: return new EeL_btl_shot_normal_01p1 () ;
		case 2: return new EeL_btl_shot_normal_01p2 () ;
		case 3: return new EeL_btl_shot_normal_01p3 () ;
		}
		// Reached for every index outside 0 to 3, so callers get null rather than an exception.
		return null;
	}

	/// <summary>
	/// Fixed stamp and name reported to the base class; both are constants independent of B.
	/// </summary>
	public override uint GetStamp() { return 2014071712 ; }
	public override string GetName() { return "EeL_btl_shot_normal_01" ; }
}

//---------------------------------------------------------------------------
class EeL_btl_shot_normal_01p0 : rhyme.rymFXParticle2Base
{ //setter
	/// <summary>
	/// Two blocks of 16 slots give this layer 32 particle slots in total, although Init caps
	/// m_max_ptcl_num at 20.
	/// </summary>
	private Block[] m_blocks = new Block[2];// 本数
	/// <summary>
	/// Pooled particle record; a slot is free when frame equals float.MaxValue, which is both its
	/// initial value and the value P writes back on expiry. A negative frame means the particle was
	/// spawned that many frames in the past and has not yet been aged by P.
	/// </summary>
	class Ptcl
	{ // 粒子
		public Vector3 pos;
		public Vector3 init_pos;
		/// <summary>
		/// Per-particle lifetime in frames, picked at spawn as 15 plus a random offset; P expires
		/// the particle once frame exceeds it.
		/// </summary>
		public float life;
		public Quaternion rot;
		public float scale_x;
		public float scale_y;
		//
		public float frame = float.MaxValue;
	}
	class Block
	{ //
		/// <summary>
		/// Count of live slots in this block; P stops scanning a block once it has visited this
		/// many live particles.
		/// </summary>
		public int use_count;   // 使用中
		public int idx_top;     // 冒頭Index（塊,粒子）
		/// <summary>
		/// Fixed set of 16 particle objects, allocated once in the constructor and reused, so
		/// spawning never allocates.
		/// </summary>
		public Ptcl[] ptcls = new Ptcl[16];
		/// <summary>
		/// idx_top is the first vertex of this block: each particle owns 4 consecutive vertices, so
		/// block bi starts at bi * 64 and slot i at idx_top + i * 4.
		/// </summary>
		public Block( int idx )
		{
			idx_top = idx;
			//
			for ( int i = 0 ; i < 16 ; ++i ) ptcls[i] = new Ptcl(); //プリマリ要素
		}
	}

	//---------------------------------------------------------------------------
	// @date 2013/06/06
	//---------------------------------------------------------------------------
	public EeL_btl_shot_normal_01p0() : base( 0 ) {} // 0 = particles index

	//---------------------------------------------------------------------------
	// @date 2014/07/10
	//---------------------------------------------------------------------------
	public override void Init()
	{
		// Upper particle count read by the base class, presumably through CanEmit; it is lower
		// than the 32 slots the two blocks provide.
		m_max_ptcl_num = ( uint )(20) ;
		//
		Vector2[] uv = new Vector2[ 4 ]
		{
			new Vector2( 0 , 0 ),
			new Vector2( 1 , 0 ),
			new Vector2( 0 , 1 ),
			new Vector2( 1 , 1 )
		};
		// 32 = 16 * 2 = (0~15)+(16~31), wk:8 = 4 * 2 = (0~3)+(4~7), 16 = wk:8 * 2 = 4 * 2 * 2 = (0~3)+(4~7) *2
		InitMesh( 32 , new Color( 1,1,1,1 ) * m_plug.real_color , uv );
		// setter
		for ( int bi = 0 ; bi < 2 ; ++bi )
		{
			// Block 0 covers vertices 0 to 63 and block 1 covers 64 to 127, matching vtx = idx_top
			// + (slot << 2) in P.
			m_blocks[ bi ] = new Block( bi * 64 ); // 16 * 4 = 0/64
		}
	}

	//---------------------------------------------------------------------------
	// @date 2014/07/11
	//---------------------------------------------------------------------------
	public override void Update( Camera camera , float elapsed_frame )
	{
		// Spawning and per-particle updates both happen in E; only the vertex positions are pushed
		// to the mesh afterwards, because this layer's UVs are fixed at InitMesh.
		E( elapsed_frame , m_fx.GetCurFrame() , true );
		//
		m_mesh.vertices = m_verts;
	}

	//---------------------------------------------------------------------------
	// @date 2014/07/11
	//---------------------------------------------------------------------------
	private void E( float elapsed_frame , float cur_frame , bool enable_skip )
	{
		// Neither elapsed_frame2 nor the alpha derived from it inside the loop feeds into any
		// particle value.
		float elapsed_frame2 = ( cur_frame  - m_plug.start );
		//
		bool active = m_plug.IsEnable( cur_frame ) ;
		// Emission only runs while the plug is enabled at this frame and the base class allows it;
		// P still runs afterwards either way, so existing particles keep ageing.
		if ( active && ( CanEmit() ) ) // 最大数超過していないかどうか
		{
			// m_emit_frame counts down frames until the next burst; going to zero or below means
			// one or more bursts are due this step.
			m_emit_frame -= elapsed_frame;
			if ( m_emit_frame <= 0 )
			{
				Vector3 pos = m_plug.transform.position;
				// Each pass is one burst, repeated every 2 frames of backlog. For example, with
				// m_emit_frame at 1 and elapsed_frame at 4 it becomes -3; the first burst is 3
				// frames old, m_emit_frame rises to -1, a second burst is 1 frame old, and it
				// reaches 1 and stops.
				while ( m_emit_frame <= 0 )
				{
					float rel_frame = elapsed_frame2 ;
					float alpha = rel_frame / m_plug.frame_num ;
					//
					int blkc = 4 ;
					// How many frames ago this burst should have happened; it becomes the
					// particle's negative starting frame.
					float mod_emit_frame = -m_emit_frame ;
					for ( ; blkc > 0 ; --blkc )
					{
						// Each burst tries to spawn up to 4 particles, each with its own lifetime.
						float life = 15.0f + m_rand.GetFloatSymmetry( 5.0f ) ;
						// A particle whose lifetime is shorter than the backlog would already be
						// dead, so it is not spawned at all.
						if ( mod_emit_frame <= life )
						{
							Ptcl ptcl = null ;
							//
							int find_x = m_find_x ;
							int find_y = m_find_y ;
							// Cyclic search for a free slot, starting at the saved cursor
							// (m_find_x, m_find_y) and checking each of the 32 slots at most once
							// across both blocks, wrapping from block 1 to block 0.
							int find_count = 2 * 16/*blocks*ptcls*/ ;
							for ( ; find_count > 0 ; )
							{
								Block block = m_blocks[ find_y ] ;
								for ( ; find_x < 16 ; )
								{
									// On success the slot is claimed at once by bumping both the
									// block's and the layer's live counts; the outer loop still
									// runs once more.
									if ( block.ptcls[ find_x ].frame == float.MaxValue )
									{
										ptcl = block.ptcls[ find_x ];
										block.use_count ++;
										m_active_num ++;
										//
										m_find_x = find_x + 1;
										m_find_y = find_y;
										//
										find_count = 0;
										//
										break;
									}
									++find_x;
									--find_count;
								}
								// After the inner loop, whether it broke or ran out, the scan
								// moves to slot 0 of the next block, wrapping to block 0.
								find_x = 0;
								if ( ( ++find_y ) >= 2 ) find_y = 0 ;
							}
							//
							m_find_x = find_x;
							// The stored cursor overwrites the value set on success, so the next
							// search begins at slot 0 of the block after the one just visited.
							m_find_y = find_y;
							//
							if ( ptcl == null ) continue;
							//
							ptcl.life = life;
							// A negative frame marks the back-dated spawn; P turns it into a
							// positive age on its first positive-time update instead of adding
							// elapsed_frame.
							ptcl.frame = -mod_emit_frame;
							ptcl.init_pos = pos;
							ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
							//
							float deg = m_rand.GetFloatSymmetry( 3.1415926f * 2 );
							rymUtil.QuaternionZXY( out ptcl.rot , deg , 0 , 0 );
							//
							float scl_x = 0.03f + m_rand.GetFloatSymmetry( 0.02f );
							float scl_y = 2.0f + m_rand.GetFloatSymmetry( 0.25f );
							//
							ptcl.scale_x = scl_x;
							ptcl.scale_y = scl_y;
						}
					}
					// Schedules the next burst 2 frames later; the while loop repeats until the
					// schedule is back in the future.
					m_emit_frame += 2 ;
				}
			}
		}
		// Runs after spawning, so particles created this step are aged from their back-dated frame
		// in the same update.
		P( elapsed_frame );
	}

	//---------------------------------------------------------------------------
	// @date 2014/07/11
	//---------------------------------------------------------------------------
	private void P( float elapsed_frame )
	{
		Vector3 tpos , scal , rstt_pos , rstt_vec0 , rstt_vec1 ;
		Quaternion ptcl_rot ;
		rymMatrix3x3 tpos_mtx ;
		// The effect's world position, rotation, scale and rotation matrix are fetched once for
		// all particles; the returned flag decides below whether particle offsets are scaled.
		bool ptcl_has_pos = GetTRS( out tpos , out ptcl_rot , out scal , out tpos_mtx , out rstt_pos , out rstt_vec0 , out rstt_vec1 ) ;
		//
		bool update_positive = ( elapsed_frame > 0.0f ) ;
		//
		Color stt_color0 = m_plug.real_color ;
		//
		Color ptcl_color ;
		//
		m_update_color = true;
		//
		Quaternion ptcl_rot2;
		//
		Vector3 vtx_scale = new Vector3( 1 , 1 , 1 ) ;
		//
		Vector2[] uvs = m_uvs;
		Color[] verts_c = m_colors;
		// A null block stops the walk, though Init fills every entry.
		foreach ( Block block in m_blocks )
		{
			if ( block == null ) break ;
			//
			if ( block.use_count > 0 )
			{
				// Local copy of the live count lets the loop break as soon as the last live
				// particle in the block is handled, instead of visiting all 16 slots.
				int use_count = block.use_count ;
				for ( int bi = 15 ; bi >= 0 ; --bi )
				{
					Ptcl ptcl = block.ptcls[ bi ];
					if ( ptcl.frame != float.MaxValue )
					{
						// First of this particle's four vertices in the shared arrays.
						int vtx = block.idx_top + ( bi << 2 ) ;
						float rel_frame , divd_frame ;
						if ( update_positive )
						{ // 更新
							// When time moves forward, an aged particle advances by elapsed_frame,
							// while a freshly spawned one with a negative frame jumps to its
							// back-dated age.
							if ( ptcl.frame >= 0 )
							{
								divd_frame = elapsed_frame;
								ptcl.frame += divd_frame;
							}
							else // スキップなら
							{
								divd_frame = -ptcl.frame ;
								ptcl.frame = divd_frame ;
							}
							// Expired particles have their quad cleared and their slot freed by
							// resetting frame to the sentinel; both live counts drop so spawning
							// and the early break stay consistent.
							if ( ptcl.frame > ptcl.life )
							{
								ClearVtx( vtx ) ;
								ptcl.frame = float.MaxValue ;
								block.use_count -- ;
								m_active_num -- ;
								if ( ( -- use_count ) == 0 ) break ;
								continue ;
							}
							rel_frame = ptcl.frame ;
							divd_frame = rel_frame / ptcl.life ;
						}
						else // スキップなら
						{
							rel_frame = ptcl.frame ;
							divd_frame = rel_frame / ptcl.life ;
						}
						// エフェクトTRS
						// 回転とスケール
						{
							ptcl_rot2 = ptcl.rot ;
							//
							float scl_y , scl_x ;
							// 減少
							{
								// divd_frame is the life fraction from 0 to 1. The width is
								// multiplied by a factor falling from 1 to 0.5 and the length by
								// one rising from 0.75 to 1; at 0.5 these are 0.75 and 0.875.
								float _ = divd_frame ;
								scl_y = 1.0f + -0.50f * _ ;
								scl_x = 0.75f + 0.25f * _ ;
							}
							vtx_scale.x = ptcl.scale_x * scl_y ;
							vtx_scale.y = ptcl.scale_y * scl_x ;
						}
						float factor_r,factor_g,factor_b;
						// 二次関数 -x*(x-2) (0~2 0~1 0~2)
						{
							// The curve _ = t(2 - t) rises from 0 to 1 as t goes from 0 to 1, so
							// each channel falls from 0.252446 to 0, quickly at first: at t = 0.5,
							// _ = 0.75 and the factor is about 0.0631.
							float _ = divd_frame ;
							_ = -_*( _-2.0f ) ;
							factor_r = 0.252446f + -0.252446f * _ ;
							factor_g = 0.252446f + -0.252446f * _ ;
							factor_b = 0.252446f + -0.252446f * _ ;
						}
						// カラー
						ptcl_color.r = stt_color0.r * factor_r ;
						ptcl_color.g = stt_color0.g * factor_g ;
						ptcl_color.b = stt_color0.b * factor_b ;
						// 透明度は0.9~1.0でフェード
						{
							float fade_a ;
							float _ = divd_frame;
							// Alpha holds at full until 90% of life, then falls linearly to 0; at
							// t = 0.95, fade_a = 1 - 0.05 / 0.1 = 0.5.
							if ( _ < 0.9f )
							{
								_ *= 1.0f / 0.9f;
								fade_a = 1.0f ;
							}
							else
							{
								_ = ( _ - 0.9f ) * ( 1.0f / ( 1.0f - 0.9f ) ) ;
								fade_a = 1.0f - _;
							}
							ptcl_color.a = stt_color0.a * fade_a ;
						}
						
						// The particle's local offset (zero from spawn) is scaled when the flag is
						// set, then rotated by the effect matrix. tpos is added for Rot2Vec and
						// subtracted again, so rstt_pos stays relative to the effect position.
						if ( ptcl_has_pos )
						{ // 座標
							rstt_pos.x = ptcl.pos.x * scal.x ;
							rstt_pos.y = ptcl.pos.y * scal.y ;
							rstt_pos.z = ptcl.pos.z * scal.z ;
						}
						else
						{
							rstt_pos = ptcl.pos ;
						}
						//
						tpos_mtx.GetRotate( out rstt_pos , ref rstt_pos ) ;
						//
						rymUtil.QuaternionMul( ref ptcl_rot2 , ref ptcl_rot ) ;
						//
						rstt_pos.x += tpos.x ;
						rstt_pos.y += tpos.y ;
						rstt_pos.z += tpos.z ;
						//
						Rot2Vec( out rstt_vec0 , out rstt_vec1 , ref ptcl_rot2 ); //回転ベクトルをうる
						//
						rstt_pos.x -= tpos.x ;
						rstt_pos.y -= tpos.y ;
						rstt_pos.z -= tpos.z ;
						//
						//
						//
						// スケーリング
						float mod_vx_scl_x = vtx_scale.x * scal.x ;
						// Combined scale: the particle's per-axis size times the effect's x and y
						// scale.
						float mod_vx_scl_y = vtx_scale.y * scal.y ;
						//
						{
							// Shifts the quad centre 0.7 of its scaled length along the long axis,
							// so the streak extends mostly to one side of the emitter.
							float _ = 0.7f * mod_vx_scl_y ;
							rstt_pos.x += rstt_vec1.x * _ ;
							rstt_pos.y += rstt_vec1.y * _ ;
							rstt_pos.z += rstt_vec1.z * _ ;
						}
						//
						rstt_vec0.x *= mod_vx_scl_x;
						rstt_vec0.y *= mod_vx_scl_x;
						rstt_vec0.z *= mod_vx_scl_x;
						//
						rstt_vec1.x *= mod_vx_scl_y;
						rstt_vec1.y *= mod_vx_scl_y;
						rstt_vec1.z *= mod_vx_scl_y;
						//
						SetVtxPos( vtx , ref rstt_pos , ref rstt_vec0 , ref rstt_vec1 ); //座標をセット
						//
						rymFXParticle2Base.SetVtxColor( verts_c , vtx , ref ptcl_color );
						//
						if ( ( -- use_count ) == 0 ) break ;
					}
				}
			}
		}
	}

}






//---------------------------------------------------------------------------
class EeL_btl_shot_normal_01p1 : rhyme.rymFXParticle2Base
{ //setter
	/// <summary>
	/// One block of 16 slots, with at most one particle live by m_max_ptcl_num.
	/// </summary>
	private Block[] m_blocks = new Block[1];// 本数
	/// <summary>
	/// Same pooling as in p0, plus the emitter rotation captured at spawn and a random word whose
	/// bits pick UV mirroring.
	/// </summary>
	class Ptcl
	{ // 粒子
		public Vector3 pos;
		public Vector3 init_pos;
		public rymMatrix3x3 init_rot;
		public float scale_x;
		public float scale_y;
		//
		public uint unique ;
		//
		public float frame = float.MaxValue;
	}
	class Block
	{ //
		public int use_count;   // 使用中
		public int idx_top;     // 冒頭Index（塊,粒子）
		public Ptcl[] ptcls = new Ptcl[16];
		public Block( int idx )
		{
			idx_top = idx;
			//
			for ( int i = 0 ; i < 16 ; ++i ) ptcls[i] = new Ptcl(); //プリマリ要素
		}
	}

	//---------------------------------------------------------------------------
	// @date 2013/06/06
	//---------------------------------------------------------------------------
	public EeL_btl_shot_normal_01p1() : base( 1 ) {} // 1 = particles index

	//---------------------------------------------------------------------------
	// @date 2014/07/10
	//---------------------------------------------------------------------------
	public override void Init()
	{
		// Cap of one live particle, which the base class presumably enforces through CanEmit.
		m_max_ptcl_num = ( uint )(1) ;
		//
		Vector2[] uv = new Vector2[ 4 ];
		// 16 (0~15), wk:8 (0~7)
		InitMesh( 16 , new Color( 1,1,1,1 ) * m_plug.real_color , uv );
		// setter
		for ( int bi = 0 ; bi < 1 ; ++bi )
		{
			m_blocks[ bi ] = new Block( bi * 64 ); // 16 * 4 = 0/64
		}
	}

	//---------------------------------------------------------------------------
	// @date 2014/07/11
	//---------------------------------------------------------------------------
	public override void Update( Camera camera , float elapsed_frame )
	{
		E( elapsed_frame , m_fx.GetCurFrame() , true );
		//
		m_mesh.vertices = m_verts;
		// Unlike p0, UVs are rewritten per particle in P, so they must be pushed to the mesh every
		// update as well.
		m_mesh.uv = m_uvs;
	}

	//---------------------------------------------------------------------------
	// @date 2014/07/11
	//---------------------------------------------------------------------------
	private void E( float elapsed_frame , float cur_frame , bool enable_skip )
	{
		float elapsed_frame2 = ( cur_frame  - m_plug.start );
		//
		bool active = m_plug.IsEnable( cur_frame ) ;
		if ( active && ( CanEmit() ) ) // 最大数超過していないかどうか
		{
			m_emit_frame -= elapsed_frame;
			if ( m_emit_frame <= 0 )
			{
				Vector3 pos = m_plug.transform.position;
				// The emitter rotation is converted to a matrix once per emission step and copied
				// into each particle, fixing its orientation at spawn.
				Quaternion rot0 = m_plug.transform.rotation;
				rymMatrix3x3 rot = new rymMatrix3x3();
				rot.FromQuaternion( ref rot0 ) ;
				// One spawn attempt every 8 frames of backlog, using the same back-dating as p0.
				for ( ; m_emit_frame <= 0 ; m_emit_frame += 8 )
				{
					float rel_frame = elapsed_frame2 ;
					float alpha = rel_frame / m_plug.frame_num ;
					//
					float mod_emit_frame = -m_emit_frame ;
					// Lifetime is a fixed 12 frames, so a spawn more than 12 frames overdue is
					// dropped.
					if ( mod_emit_frame <= 12 )
					{
						Ptcl ptcl = null ;
						//
						int find_x = m_find_x ;
						int find_y = m_find_y ;
						// Same cyclic free-slot search as in p0, over the 16 slots of the single
						// block.
						int find_count = 1 * 16/*blocks*ptcls*/ ;
						for ( ; find_count > 0 ; )
						{
							Block block = m_blocks[ find_y ] ;
							for ( ; find_x < 16 ; )
							{
								if ( block.ptcls[ find_x ].frame == float.MaxValue )
								{
									ptcl = block.ptcls[ find_x ];
									block.use_count ++;
									m_active_num ++;
									//
									m_find_x = find_x + 1;
									m_find_y = find_y;
									//
									find_count = 0;
									//
									break;
								}
								++find_x;
								--find_count;
							}
							find_x = 0;
							if ( ( ++find_y ) >= 1 ) find_y = 0 ;
						}
						//
						m_find_x = find_x;
						m_find_y = find_y;
						//
						if ( ptcl == null ) continue;
						//
						ptcl.frame = -mod_emit_frame;
						ptcl.init_pos = pos;
						ptcl.init_rot = rot;
						ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
						//
						float scl_x , scl_y;
						// The same random value goes to both axes, keeping the quad square with a
						// size of about 0.75.
						scl_x = scl_y = 0.75f + m_rand.GetFloatSymmetry( 0.25f ) ;
						//
						ptcl.scale_x = scl_x;
						ptcl.scale_y = scl_y;
						//
						ptcl.unique = m_rand.GetUIntMax() ;
					}
				}
			}
		}
		P( elapsed_frame );
	}

	//---------------------------------------------------------------------------
	// @date 2014/07/11
	//---------------------------------------------------------------------------
	private void P( float elapsed_frame )
	{
		Vector3 tpos , scal , rstt_pos , rstt_vec0 , rstt_vec1 ;
		Quaternion ptcl_rot ;
		rymMatrix3x3 tpos_mtx ;
		// p1 and p2 ignore the rotation from GetTRS for orientation, because their quads face the
		// camera.
		bool ptcl_has_pos = GetTRS( out tpos , out ptcl_rot , out scal , out tpos_mtx , out rstt_pos , out rstt_vec0 , out rstt_vec1 ) ;
		//
		bool update_positive = ( elapsed_frame > 0.0f ) ;
		//
		Vector2 uv0 = new Vector2( 0 , 0 ) ;
		Vector2 uv1 = new Vector2( 1 , 1 ) ;
		Vector2 uvSTT;
		Vector2 uvEND;
		//
		Color stt_color0 = m_plug.real_color ;
		//
		Color ptcl_color ;
		// Alpha is the plug's alpha for every particle; only the RGB channels change over life.
		ptcl_color.a = stt_color0.a ;
		//
		m_update_color = true;
		//
		Quaternion cam_rot2 = _cam_rot * new Quaternion( 0.0f , 0.0f , 0.0f , 1.0f );
		//
		Vector3 bill_vec0 , bill_vec1 ;
		// Both axis vectors are taken from the camera rotation (multiplied by the identity
		// quaternion), so every particle quad faces the camera.
		Rot2Vec( out bill_vec0 , out bill_vec1 , ref cam_rot2 ); // ビルボード
		//
		Vector3 vtx_scale = new Vector3( 1 , 1 , 1 ) ;
		//
		Vector2[] uvs = m_uvs;
		Color[] verts_c = m_colors;
		foreach ( Block block in m_blocks )
		{
			if ( block == null ) break ;
			//
			if ( block.use_count > 0 )
			{
				int use_count = block.use_count ;
				for ( int bi = 15 ; bi >= 0 ; --bi )
				{
					Ptcl ptcl = block.ptcls[ bi ];
					if ( ptcl.frame != float.MaxValue )
					{
						int vtx = block.idx_top + ( bi << 2 ) ;
						float rel_frame , divd_frame ;
						if ( update_positive )
						{ // 更新
							if ( ptcl.frame >= 0 )
							{
								divd_frame = elapsed_frame;
								ptcl.frame += divd_frame;
							}
							else // スキップなら
							{
								divd_frame = -ptcl.frame ;
								ptcl.frame = divd_frame ;
							}
							// Expiry at the fixed 12-frame lifetime, with the same slot release as
							// in p0.
							if ( ptcl.frame > 12 )
							{
								ClearVtx( vtx ) ;
								ptcl.frame = float.MaxValue ;
								block.use_count -- ;
								m_active_num -- ;
								if ( ( -- use_count ) == 0 ) break ;
								continue ;
							}
							rel_frame = ptcl.frame ;
							// 0.083333 is about 1/12, giving the life fraction: frame 6 gives 0.5.
							divd_frame = rel_frame * 0.083333f ;
						}
						else // スキップなら
						{
							rel_frame = ptcl.frame ;
							divd_frame = rel_frame * 0.083333f ;
						}
						// エフェクトTRS
						// 回転
						rstt_vec0 = bill_vec0 ;
						rstt_vec1 = bill_vec1 ;
						// スケール
						vtx_scale.x = ptcl.scale_x ;
						vtx_scale.y = ptcl.scale_y ;
						// カラー
						{
							float fade_r , fade_g , fade_b;
							float _ = divd_frame ;
							// Three stages: up to 0.2 all channels rise from 0 to 1; up to 0.5 red
							// falls to 0.753425 and green to 0.502935 while blue stays at 1; after
							// that all fall to 0. For example, t = 0.35 gives s = 0.5, so r ≈
							// 0.877, g ≈ 0.751 and b = 1.
							if ( _ < 0.2f )
							{
								_ *= 5 ;
								fade_r = _ ;
								fade_g = _ ;
								fade_b = _ ;
							}
							else if ( _ < 0.50f  )
							{
								_ = ( _ - 0.2f ) * ( 1.0f/0.3f ) ;
								fade_r = 1.0f - 0.246575f * _ ;
								fade_g = 1.0f - 0.497065f * _ ;
								fade_b = 1.0f ;
							}
							else
							{
								_ = ( _ - 0.5f ) * ( 1.0f/0.5f ) ;
								fade_r = 0.753425f - 0.753425f * _;
								fade_g = 0.502935f - 0.502935f * _ ;
								fade_b = 1.0f - _ ;
							}
							ptcl_color.r = stt_color0.r * fade_r ;
							ptcl_color.g = stt_color0.g * fade_g ;
							ptcl_color.b = stt_color0.b * fade_b ;
						}
						
						// Bits 16 and 17 of the spawn-time random word swap the start and end UVs,
						// mirroring the texture horizontally and vertically so otherwise identical
						// particles differ.
						if ( ( ptcl.unique & 0x00010000 ) == 0 )
						{ uvEND.x = uv1.x ; uvSTT.x = uv0.x ; }
						else
						{ uvEND.x = uv0.x ; uvSTT.x = uv1.x ; }
						if ( ( ptcl.unique & 0x00020000 ) == 0 )
						{ uvEND.y = uv1.y ; uvSTT.y = uv0.y ; }
						else
						{ uvEND.y = uv0.y ; uvSTT.y = uv1.y ; }
						
						// The local offset is rotated by the spawn-time emitter rotation; adding
						// and then subtracting tpos leaves it relative to the effect position.
						if ( ptcl_has_pos )
						{ // 座標
							rstt_pos.x = ptcl.pos.x * scal.x ;
							rstt_pos.y = ptcl.pos.y * scal.y ;
							rstt_pos.z = ptcl.pos.z * scal.z ;
						}
						else
						{
							rstt_pos = ptcl.pos ;
						}
						//
						ptcl.init_rot.GetRotate( out rstt_pos , ref rstt_pos ) ;
						//
						rstt_pos.x += tpos.x ;
						rstt_pos.y += tpos.y ;
						rstt_pos.z += tpos.z ;
						//
						rstt_pos.x -= tpos.x ;
						rstt_pos.y -= tpos.y ;
						rstt_pos.z -= tpos.z ;
						//
						//
						//
						// スケーリング
						float mod_vx_scl_x = vtx_scale.x * scal.x ;
						float mod_vx_scl_y = vtx_scale.y * scal.y ;
						//
						rstt_vec0.x *= mod_vx_scl_x;
						rstt_vec0.y *= mod_vx_scl_x;
						rstt_vec0.z *= mod_vx_scl_x;
						//
						rstt_vec1.x *= mod_vx_scl_y;
						rstt_vec1.y *= mod_vx_scl_y;
						rstt_vec1.z *= mod_vx_scl_y;
						//
						SetVtxPos( vtx , ref rstt_pos , ref rstt_vec0 , ref rstt_vec1 ); //座標をセット
						//
						rymFXParticle2Base.SetVtxUV( uvs , vtx , ref uvEND , ref uvSTT ) ;
						//
						rymFXParticle2Base.SetVtxColor( verts_c , vtx , ref ptcl_color );
						//
						if ( ( -- use_count ) == 0 ) break ;
					}
				}
			}
		}
	}

}









//---------------------------------------------------------------------------
class EeL_btl_shot_normal_01p2 : rhyme.rymFXParticle2Base
{ //setter
	/// <summary>
	/// Single block of 16 slots with at most one live particle, like p1.
	/// </summary>
	private Block[] m_blocks = new Block[1];// 本数
	class Ptcl
	{ // 粒子
		public Vector3 pos;
		public Vector3 init_pos;
		public rymMatrix3x3 init_rot;
		//
		public uint unique ;
		//
		public float frame = float.MaxValue;
	}
	class Block
	{ //
		public int use_count;   // 使用中
		public int idx_top;     // 冒頭Index（塊,粒子）
		public Ptcl[] ptcls = new Ptcl[16];
		public Block( int idx )
		{
			idx_top = idx;
			//
			for ( int i = 0 ; i < 16 ; ++i ) ptcls[i] = new Ptcl(); //プリマリ要素
		}
	}

	//---------------------------------------------------------------------------
	// @date 2013/06/06
	//---------------------------------------------------------------------------
	public EeL_btl_shot_normal_01p2() : base( 2 ) {} // 2 = particles index

	//---------------------------------------------------------------------------
	// @date 2014/07/10
	//---------------------------------------------------------------------------
	public override void Init()
	{
		// Cap of one live particle, which the base class presumably enforces through CanEmit.
		m_max_ptcl_num = ( uint )(1) ;
		//
		Vector2[] uv = new Vector2[ 4 ];
		// 16 (0~15), wk:8 (0~7)
		InitMesh( 16 , new Color( 1,1,1,1 ) * m_plug.real_color , uv );
		// setter
		for ( int bi = 0 ; bi < 1 ; ++bi )
		{
			m_blocks[ bi ] = new Block( bi * 64 ); // 16 * 4 = 0/64
		}
	}

	//---------------------------------------------------------------------------
	// @date 2014/07/11
	//---------------------------------------------------------------------------
	public override void Update( Camera camera , float elapsed_frame )
	{
		E( elapsed_frame , m_fx.GetCurFrame() , true );
		//
		m_mesh.vertices = m_verts;
		// UV flips are written per particle in P, so UVs are pushed to the mesh every update along
		// with the vertices.
		m_mesh.uv = m_uvs;
	}

	//---------------------------------------------------------------------------
	// @date 2014/07/11
	//---------------------------------------------------------------------------
	private void E( float elapsed_frame , float cur_frame , bool enable_skip )
	{
		float elapsed_frame2 = ( cur_frame  - m_plug.start );
		//
		bool active = m_plug.IsEnable( cur_frame ) ;
		if ( active && ( CanEmit() ) ) // 最大数超過していないかどうか
		{
			m_emit_frame -= elapsed_frame;
			if ( m_emit_frame <= 0 )
			{
				Vector3 pos = m_plug.transform.position;
				Quaternion rot0 = m_plug.transform.rotation;
				rymMatrix3x3 rot = new rymMatrix3x3();
				rot.FromQuaternion( ref rot0 ) ;
				// Spawn attempts are 100 frames apart and back-dated in the same way as in the
				// other layers.
				for ( ; m_emit_frame <= 0 ; m_emit_frame += 100 )
				{
					float rel_frame = elapsed_frame2 ;
					float alpha = rel_frame / m_plug.frame_num ;
					//
					float mod_emit_frame = -m_emit_frame ;
					// Lifetime is a fixed 15 frames, so a spawn more than 15 frames overdue is
					// skipped.
					if ( mod_emit_frame <= 15 )
					{
						Ptcl ptcl = null ;
						//
						int find_x = m_find_x ;
						int find_y = m_find_y ;
						int find_count = 1 * 16/*blocks*ptcls*/ ;
						for ( ; find_count > 0 ; )
						{
							Block block = m_blocks[ find_y ] ;
							for ( ; find_x < 16 ; )
							{
								if ( block.ptcls[ find_x ].frame == float.MaxValue )
								{
									ptcl = block.ptcls[ find_x ];
									block.use_count ++;
									m_active_num ++;
									//
									m_find_x = find_x + 1;
									m_find_y = find_y;
									//
									find_count = 0;
									//
									break;
								}
								++find_x;
								--find_count;
							}
							find_x = 0;
							if ( ( ++find_y ) >= 1 ) find_y = 0 ;
						}
						//
						m_find_x = find_x;
						m_find_y = find_y;
						//
						if ( ptcl == null ) continue;
						//
						ptcl.frame = -mod_emit_frame;
						// Stores the world position at spawn; P places the quad there relative to
						// the current effect position.
						ptcl.init_pos = pos;
						ptcl.init_rot = rot;
						ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
						//
						ptcl.unique = m_rand.GetUIntMax() ;
					}
				}
			}
		}
		P( elapsed_frame );
	}

	//---------------------------------------------------------------------------
	// @date 2014/07/11
	//---------------------------------------------------------------------------
	private void P( float elapsed_frame )
	{
		Vector3 tpos , scal , rstt_pos , rstt_vec0 , rstt_vec1 ;
		Quaternion ptcl_rot ;
		rymMatrix3x3 tpos_mtx ;
		bool ptcl_has_pos = GetTRS( out tpos , out ptcl_rot , out scal , out tpos_mtx , out rstt_pos , out rstt_vec0 , out rstt_vec1 ) ;
		//
		bool update_positive = ( elapsed_frame > 0.0f ) ;
		//
		Vector2 uv0 = new Vector2( 0 , 0 ) ;
		Vector2 uv1 = new Vector2( 1 , 1 ) ;
		Vector2 uvSTT;
		Vector2 uvEND;
		//
		Color stt_color0 = m_plug.real_color ;
		//
		Color ptcl_color ;
		// Alpha stays at the plug's alpha for the whole life.
		ptcl_color.a = stt_color0.a ;
		//
		m_update_color = true;
		//
		Quaternion cam_rot2 = _cam_rot * new Quaternion( 0.0f , 0.0f , 0.0f , 1.0f );
		//
		Vector3 bill_vec0 , bill_vec1 ;
		// Camera-facing axes computed once and shared by every particle in this layer.
		Rot2Vec( out bill_vec0 , out bill_vec1 , ref cam_rot2 ); // ビルボード
		//
		Vector3 vtx_scale = new Vector3( 1 , 1 , 1 ) ;
		//
		Vector2[] uvs = m_uvs;
		Color[] verts_c = m_colors;
		foreach ( Block block in m_blocks )
		{
			if ( block == null ) break ;
			//
			if ( block.use_count > 0 )
			{
				int use_count = block.use_count ;
				for ( int bi = 15 ; bi >= 0 ; --bi )
				{
					Ptcl ptcl = block.ptcls[ bi ];
					if ( ptcl.frame != float.MaxValue )
					{
						int vtx = block.idx_top + ( bi << 2 ) ;
						float rel_frame , divd_frame ;
						if ( update_positive )
						{ // 更新
							if ( ptcl.frame >= 0 )
							{
								divd_frame = elapsed_frame;
								ptcl.frame += divd_frame;
							}
							else // スキップなら
							{
								divd_frame = -ptcl.frame ;
								ptcl.frame = divd_frame ;
							}
							// Expiry at the fixed 15-frame lifetime, with the same slot release as
							// in p0.
							if ( ptcl.frame > 15 )
							{
								ClearVtx( vtx ) ;
								ptcl.frame = float.MaxValue ;
								block.use_count -- ;
								m_active_num -- ;
								if ( ( -- use_count ) == 0 ) break ;
								continue ;
							}
							rel_frame = ptcl.frame ;
							// 0.066667 is about 1/15, so frame 6 gives a life fraction of 0.4.
							divd_frame = rel_frame * 0.066667f ;
						}
						else // スキップなら
						{
							rel_frame = ptcl.frame ;
							divd_frame = rel_frame * 0.066667f ;
						}
						// エフェクトTRS
						// 回転
						rstt_vec0 = bill_vec0 ;
						rstt_vec1 = bill_vec1 ;
						// スケール
						{
							float scl_x, scl_y;
							float _ = divd_frame ;
							// Grows from a thin sliver to full size: at t = 0.4, width is 2.5 ×
							// 0.46 = 1.15 and height is 2.5 × 0.4 = 1.0.
							scl_x = 0.1f + 0.9f * _ ;
							scl_y = _ ;
							vtx_scale.x = 2.5f * scl_x ;
							vtx_scale.y = 2.5f * scl_y ;
						}
						// カラー
						{
							float fade_r , fade_g , fade_b;
							{
								float _ = divd_frame ;
								// Linear fade of each channel from 0.252446 to 0 over the
								// particle's life.
								fade_r = 0.252446f + -0.252446f * _ ;
								fade_g = 0.252446f + -0.252446f * _ ;
								fade_b = 0.252446f + -0.252446f * _ ;
							}
							ptcl_color.r = stt_color0.r * fade_r ;
							ptcl_color.g = stt_color0.g * fade_g ;
							ptcl_color.b = stt_color0.b * fade_b ;
						}
						
						// UV mirroring from bits 16 and 17 of the random word, as in p1.
						if ( ( ptcl.unique & 0x00010000 ) == 0 )
						{ uvEND.x = uv1.x ; uvSTT.x = uv0.x ; }
						else
						{ uvEND.x = uv0.x ; uvSTT.x = uv1.x ; }
						if ( ( ptcl.unique & 0x00020000 ) == 0 )
						{ uvEND.y = uv1.y ; uvSTT.y = uv0.y ; }
						else
						{ uvEND.y = uv0.y ; uvSTT.y = uv1.y ; }
						
						if ( ptcl_has_pos )
						{ // 座標
							rstt_pos.x = ptcl.pos.x * scal.x ;
							rstt_pos.y = ptcl.pos.y * scal.y ;
							rstt_pos.z = ptcl.pos.z * scal.z ;
						}
						else
						{
							rstt_pos = ptcl.pos ;
						}
						//
						ptcl.init_rot.GetRotate( out rstt_pos , ref rstt_pos ) ;
						//
						rstt_pos.x += ptcl.init_pos.x ;
						// Unlike p1, the spawn position is added and the current effect position
						// subtracted, so the quad stays where it was spawned even if the emitter
						// later moves.
						rstt_pos.y += ptcl.init_pos.y ;
						rstt_pos.z += ptcl.init_pos.z ;
						//
						rstt_pos.x -= tpos.x ;
						rstt_pos.y -= tpos.y ;
						rstt_pos.z -= tpos.z ;
						//
						//
						//
						// スケーリング
						float mod_vx_scl_x = vtx_scale.x * scal.x ;
						// Combined scale: the per-axis growth above times the effect's x and y
						// scale.
						float mod_vx_scl_y = vtx_scale.y * scal.y ;
						//
						rstt_vec0.x *= mod_vx_scl_x;
						rstt_vec0.y *= mod_vx_scl_x;
						rstt_vec0.z *= mod_vx_scl_x;
						//
						rstt_vec1.x *= mod_vx_scl_y;
						rstt_vec1.y *= mod_vx_scl_y;
						rstt_vec1.z *= mod_vx_scl_y;
						//
						SetVtxPos( vtx , ref rstt_pos , ref rstt_vec0 , ref rstt_vec1 ); //座標をセット
						//
						rymFXParticle2Base.SetVtxUV( uvs , vtx , ref uvEND , ref uvSTT ) ;
						//
						rymFXParticle2Base.SetVtxColor( verts_c , vtx , ref ptcl_color );
						//
						if ( ( -- use_count ) == 0 ) break ;
					}
				}
			}
		}
	}

}
}//namespace
