/*
 * Builds a particle effect from serialized data handed to the base class, and makes its parts on
 * request: O maps indices 0–3 to four emitter classes. Each emitter class shown keeps 16-slot
 * blocks of particles and a base-class mesh of four vertices per slot. Update first emits, then
 * ages every live particle and writes its quad, then pushes vertices and UVs to the mesh. Emission
 * fires one burst every 2 frames through m_emit_frame and finds free slots with the shared cursor
 * m_find_x/m_find_y. Part 0 spreads particles outward with decaying speed and fading alpha; part 1
 * adds a world-space drift that grows with age.
 */
using UnityEngine;
using System;
using rhyme;


namespace eel
{
[AddComponentMenu("EeL/EeL_btl_crumble02_km03_a03")]
public class EeL_btl_crumble02_km03_a03 : rymFXScript
{


	/// <summary>
	/// Serialized effect data; this class only passes it to base._init in IS.
	/// </summary>
	static string B =	"BAMxAAMAAzEAAwACMQACMQACMQACMQAHZWZfc21va2VfYQAHZWZfcGllY2VfYQCAgVgCAAAeAAAAHgAAAAIAAAAAAIDAAACAP83MLEAAAABADgAAAP////8AAAAAAAABABAnAgAAAAAAAACAPwAAAAAAAAAA+CoCAFwrAAAAAJDAAAAAPwAAAEBmKwAAAAAAANsPyb8AAAAAECcCAKW7Oz7Z7m4+AAAAAAAAAAAQJwAAAAAAAAAAgD8AAAAAAAAAAPgqAgBcKwAAAAAAAAAAAAAAAIC/ZisAAAAAAAAAAAAA2w/JP+AuAQCoLwAAAAAAABZOAAAQJwAAAAAAAAAAAD8AAAAAAAAAAOAuAQCoLwEAAAAAABZOAAAWTgAAECcCAAAAgD6amZk+AAAAAAAAAAAQJwAAAAAAAAAAgD8AAAAAAAAAAPgqAgBcKwAAAAAAAAAAAAAAAIC/ZisAAAAAAAAAAAAA2w/JP+AuAQCoLwIAAAAAABZOAAAQJwAAAAAAAAAAAD8AAAAAAAAAAOAuAQCoLwMAAAAAABZOAAAWTgAAFk4AALBPAAAwdQAA";




	protected override void IS()
	{
		base._init(B);
	}


	/// <summary>
	/// Part factory: index i selects the emitter object, and any index outside 0–3 yields null.
	/// </summary>
	protected override rymFXObject O( int i , object[] o )
	{
		switch( i ) {
		case 0:
			return new EeL_btl_crumble02_km03_a03p0();
		case 1:
			return new EeL_btl_crumble02_km03_a03p1();
		case 2:
			return new EeL_btl_crumble02_km03_a03p2();
		case 3:
			return new EeL_btl_crumble02_km03_a03p3();
		}
		return null;
	}




	public override uint GetStamp() { return 2014071712; }

	public override string GetName() { return "EeL_btl_crumble02_km03_a03"; }
}




/// <summary>
/// Part 0: 2 blocks of 16 slots give 32 quads; each burst emits 2 particles.
/// </summary>
class EeL_btl_crumble02_km03_a03p0 : rymFXParticle2Base
{

	/// <summary>
	/// frame equal to float.MaxValue marks a free slot. A negative frame marks a particle spawned
	/// partway through a step that has not been aged yet.
	/// </summary>
	class Ptcl
	{
		public float frame = float.MaxValue;

		public Vector3		pos;
		public Vector3		init_pos;
		public float		life;
		public Vector3		speed;
		public Quaternion	rot;
		public float		scale_x, scale_y;
		public uint			unique;
	};

	/// <summary>
	/// use_count lets the simulation skip empty blocks and stop early. idx_top is the block's first
	/// vertex index.
	/// </summary>
	class Block
	{
		public int			use_count;
		public int			idx_top;
		public Ptcl[]		ptcls = new Ptcl[16];
		public Block( int idx )
		{
			idx_top = idx;
			for( int i = 0 ; i < 16 ; ptcls[i++] = new Ptcl() ) {}
		}
	};

	Block[]		m_blocks = new Block[2];



	//─────────────────────────────────────────

	public EeL_btl_crumble02_km03_a03p0() : base(0) {}




	/// <summary>
	/// The mesh is sized for 32 quads while m_max_ptcl_num is 30. The zero texcoords are replaced
	/// per particle by SetVtxUV during simulation.
	/// </summary>
	public override void Init()
	{
		// 最大パーティクル数
		m_max_ptcl_num	= 30;

		Vector2[] texcoords = new Vector2[]{
					new Vector2( 0 , 0 ) ,
					new Vector2( 0 , 0 ) ,
					new Vector2( 0 , 0 ) ,
					new Vector2( 0 , 0 ) ,
				};
		InitMesh( 32 , new Color( 0.5029350f , 0.5029350f , 0.4911940f , 1.0f )*m_plug.real_color , texcoords );


		for( int i = 0 ; i < 2 ; ++i ) {
			// Each block owns 16 quads × 4 vertices, so block 1 starts at vertex 64.
			m_blocks[i] = new Block( i*64 );
		}
	}

	


	/// <summary>
	/// Emission and simulation fill m_verts and m_uvs, so they must run before the arrays are
	/// assigned to the mesh.
	/// </summary>
	public override void Update( Camera camera , float elapsed_frame )
	{
		_SimulatePtcl( elapsed_frame , m_fx.GetCurFrame() , true );

		m_mesh.vertices		= m_verts;
		m_mesh.uv			= m_uvs;
	}




	void _SimulatePtcl( float elapsed_frame , float cur_frame , bool enable_skip )
	{
		float local_frame	= cur_frame - m_plug.start;


		// 発生処理のチェック
		bool is_enabled	= m_plug.IsEnable( cur_frame );
		if( is_enabled && CanEmit() ) {
			// Worked example: with m_emit_frame at 0.5 and elapsed_frame 5, the value drops to
			// -4.5. The loop then fires bursts 4.5, 2.5 and 0.5 frames late and leaves 1.5.
			m_emit_frame -= elapsed_frame;
			if( m_emit_frame <= 0.0f ) {
				Vector3	pivot	= m_plug.transform.position;

				while( m_emit_frame <= 0.0f ) {

					float frame			= local_frame;
					float emit_rate		= frame / m_plug.frame_num;
					// How many frames ago this burst was due; particles carry it as a negative
					// frame so their first step catches them up.
					float emit_frame	= -m_emit_frame;


					for( int l0 = 2 ; l0 > 0 ; l0-- )
					{
						// 寿命
						float	life	= 45 + m_rand.GetFloatSymmetry( 15.0f );
						// A burst older than the particle's lifetime would already be dead, so no
						// slot is taken.
						if( emit_frame > life ) { continue; }

						// 空きパーティクルを探してくる
						Ptcl	 ptcl	= null;
						// Scans slots from the cursor, wrapping over both blocks. It stops after a
						// hit, or after at least 32 checks.
						int		find_x	= m_find_x;
						int		find_y	= m_find_y;
						for( int num = 32 ; num > 0 ; )
						{
							Block	block	= m_blocks[find_y];

							for( ; find_x < 16 ; ++find_x , --num ) {
								if( block.ptcls[find_x].frame == float.MaxValue ) {
									ptcl	= block.ptcls[find_x];

									block.use_count ++;
									m_active_num ++;

									m_find_x	= find_x+1;
									m_find_y	= find_y;
									num			= 0;	// ループ抜ける
									break;
								}
							}
							find_x	= 0;

							if( ++find_y >= 2 ) {
								find_y = 0;
							}
						}
						// After a hit, the inner break still falls through to find_x = 0 and the
						// block advance. As a result the stored cursor points at the start of the
						// next block, replacing the find_x+1 set on the hit.
						m_find_x	= find_x;
						m_find_y	= find_y;

						// Pool full: this particle is dropped and the burst carries on.
						if( ptcl == null ) { continue; }

						ptcl.life		= life;
						// A negative frame tells the simulation to set the age to emit_frame on
						// its next step. For example, -2.5 becomes age 2.5 and moves 2.5 frames'
						// worth.
						ptcl.frame		= -emit_frame;
						ptcl.init_pos	= pivot;

						// 発生位置
						float	s;
						float	c;

						// Spawns inside an ellipse with radius 0.1 in x and 0.75 in y. The square
						// root of the random value spreads points over the area instead of
						// bunching them at the centre.
						rymSinCos.Get( m_rand.GetFloat(Mathf.PI) , out s , out c );
						float	t	= rymUtil.FastSqrt( m_rand.GetFloat() );
						ptcl.pos.x	= 0.1f*t*s;
						ptcl.pos.y	= 0.75f*t*c;

						// Depth follows sqrt(cos(t·π/2)): at the centre (t=0) |z| can reach 1, and
						// at the rim (t=1) it is 0, giving a rounded mound.
						t	*= Mathf.PI/2.0f;
						float	ss;
						float	cs;
						rymSinCos.Get( t , out ss , out cs );
						t = m_rand.GetFloatSymmetry();
						// Keeps the sign but pushes the magnitude toward 1 with 1−u². For example,
						// u=0.5 gives 0.75.
						if( t >= 0.0f ) {
							t = 1.0f - (t*t);
						}
						else {
							t = -1.0f + (t*t);
						}
						ptcl.pos.z	= t*rymUtil.FastSqrt(cs);


						// 回転
						float		z	= Mathf.PI/2.0f + m_rand.GetFloatSymmetry( Mathf.PI*1.5f );
						Quaternion	rot;
						rymUtil.QuaternionZXY( out rot , z , 0.0f , 0.0f );
						ptcl.rot	= rot;


						// 移動方向
						ptcl.speed = ptcl.pos;
						ptcl.speed.Normalize();
						rymUtil.RotateZXY( ref ptcl.speed , m_rand.GetFloatSymmetry( Mathf.PI/6.0f ) , m_rand.GetFloatSymmetry( Mathf.PI/6.0f ) , m_rand.GetFloatSymmetry( Mathf.PI/6.0f ) );

						// Both axes share one random offset, so each quad keeps its aspect ratio.
						float	s1	= m_rand.GetFloatSymmetry( 0.25f );
						float	s0	= 1.0f + s1;
						float	s2	= 1.0f + s1;

						ptcl.scale_x	= s0;
						ptcl.scale_y	= s2;

						// Random bits, of which bits 16 and 17 later pick the UV mirroring.
						ptcl.unique	= m_rand.GetUIntMax();
					}


					// The next burst comes 2 frames later; the loop repeats until the countdown is
					// positive again.
					m_emit_frame += 2.0f;
				}
			}
		}


		// シミュレートだけする
		_SimulatePtcl( elapsed_frame );
	}





	/// <summary>
	/// Ages each live particle, frees expired ones and writes quad positions, UVs and colours.
	/// GetTRS supplies the pivot, position scale and rotation matrix, and is_scaled tells whether
	/// scaling is needed.
	/// </summary>
	void _SimulatePtcl( float elapsed_frame )
	{
		// TRS取得
		Vector3		pivot , pos_scale , tpos , bb0 , bb1;
		Quaternion	prot;
		rymMatrix3x3	lmat;
		bool is_scaled = GetTRS( out pivot , out prot , out pos_scale , out lmat , out tpos , out bb0 , out bb1 );

		// When elapsed_frame is 0 or less, particles neither age nor move, but their vertices are
		// still rewritten.
		bool enable_sim = elapsed_frame > 0;



		Vector2		uv_idx_tl	= new Vector2( 0.0f , 0.0f );
		Vector2		uv_idx_br	= new Vector2( 1.0f , 1.0f );
		Vector2		uv_tl = new Vector2();
		Vector2		uv_br = new Vector2();

		Color		col		= m_plug.real_color;
		Color		vcolor	= new Color();
		// Setting this makes update_color always true in this part, so full colours are written
		// every frame.
		m_update_color	= true;
		vcolor.r	= col.r*0.5029350f;
		vcolor.g	= col.g*0.5029350f;
		vcolor.b	= col.b*0.4911940f;
		bool		update_color	= m_plug.update_color || m_update_color;


		Quaternion		ptcl_rot = new Quaternion();
		Vector3			ptcl_scale	= new Vector3( 1.0f , 1.0f , 1.0f );


		// 書き込みバッファ
		Vector2[]	uvs		= m_uvs;
		Color[]		colors	= m_colors;


		foreach( Block block in m_blocks )
		{
			if( block == null ) { break; }
			if( block.use_count == 0 ) { continue; }


			// Counts down the live particles left in this block so the loop can exit without
			// scanning the remaining free slots.
			int		use_count	= block.use_count;

			for( int l0 = 15 ; l0 >= 0 ; --l0 )
			{
				Ptcl	 ptcl	= block.ptcls[l0];


				// 使用中か
				if( ptcl.frame == float.MaxValue ) { continue; }


				// Four vertices per quad: slot 3 of block 1 starts at 64 + 12 = 76.
				int	ptcl_offset	= block.idx_top + (l0<<2);


				// フレームを進める
				float	frame	= ptcl.frame;
				float	ratio;
				if( enable_sim ) {
					float	add_frame;
					// Live particles add elapsed_frame. A new particle's negative frame becomes
					// its age, and that age is also its first movement step.
					if( frame >= 0.0f ) {
						add_frame		= elapsed_frame;
						ptcl.frame		= frame += add_frame;
					}
					else {
						add_frame		= -frame;
						ptcl.frame		= frame = add_frame;
					}

					// 寿命が来た
					if( ptcl.frame > ptcl.life ) {
						ClearVtx( ptcl_offset );
						ptcl.frame = float.MaxValue;

						block.use_count--;
						m_active_num--;

						if( --use_count == 0 ) { break; }
						continue;	// マトリクス計算とかやりたくないのでここで次のループへ
					}


					// ループ用の経過割合？
					frame	= ptcl.frame;
					ratio	= frame / ptcl.life;


					// 移動
					float rate	= ratio;
					// rate = 2r − r² eases out, so step = 0.04·(1 − rate) per frame falls to zero
					// at death. At ratio 0.5, rate is 0.75 and step is 0.01.
					rate	= -rate*(rate - 2.0f);
					float step	= (0.04f - 0.04f*rate) * add_frame;

					ptcl.pos.x = ptcl.pos.x + ptcl.speed.x*step;
					ptcl.pos.y = ptcl.pos.y + ptcl.speed.y*step;
					ptcl.pos.z = ptcl.pos.z + ptcl.speed.z*step;
				}
				else {
					frame	= ptcl.frame;
					ratio	= frame / ptcl.life;
				}

				ptcl_rot	= ptcl.rot;


				// スケール値計算
				{
					// Shrinks from full to half size over the first 10% of life, then grows back
					// to full by death. At ratio 0.55, s is 0.5, giving 0.75 of base size.
					float	s	= ratio;

					if( s < 0.1f ) {
						s *= 10.0f;
						ptcl_scale.x	= ptcl.scale_x * (1.0f - 0.5f*s);
						ptcl_scale.y	= ptcl.scale_y * (1.0f - 0.5f*s);
					}
					else {
						s = (s - 0.1f)*1.111111f;
						ptcl_scale.x	= ptcl.scale_x * (0.5f + 0.5f*s);
						ptcl_scale.y	= ptcl.scale_y * (0.5f + 0.5f*s);
					}
				}


				{
					// 最終アルファ値計算
					float	s	= ratio;

					// Fades in over the first 20% of life, then fades out linearly to 0. At ratio
					// 0.6, alpha is 0.5 of the plug alpha.
					if( s < 0.2f ) {
						s *= 5.0f;
					}
					else {
						s = (s-0.2f)*1.25f;
						s = 1.0f - s;
					}
					vcolor.a	= col.a * s;



					// UV
					if( (ptcl.unique & 0x00010000) == 0 ) {
						uv_tl.x = uv_idx_br.x;
						uv_br.x = uv_idx_tl.x;
					}
					else {
						uv_tl.x = uv_idx_tl.x;
						uv_br.x = uv_idx_br.x;
					}

					if( (ptcl.unique & 0x00020000) == 0 ) {
						uv_tl.y = uv_idx_br.y;
						uv_br.y = uv_idx_tl.y;
					}
					else {
						uv_tl.y = uv_idx_tl.y;
						uv_br.y = uv_idx_br.y;
					}
				}



				//─────────────────
				// 頂点座標など行列計算

				// ワールド座標取得（TRS加味）
				if( is_scaled ) {
					tpos.x	= ptcl.pos.x*pos_scale.x;
					tpos.y	= ptcl.pos.y*pos_scale.y;
					tpos.z	= ptcl.pos.z*pos_scale.z;
				}
				else {
					tpos	= ptcl.pos;
				}

				lmat.GetRotate( out tpos , ref tpos );	// ローカルの回転を加味
				tpos.x	+= pivot.x;
				tpos.y	+= pivot.y;
				tpos.z	+= pivot.z;



				// パーティクルの回転を取得
				Rot2VecBB( out bb0 , out bb1 , ref ptcl_rot );


				// カメラとローカル変換を考慮
				tpos.x	-= pivot.x;
				tpos.y	-= pivot.y;
				tpos.z	-= pivot.z;


				// 基準を 0,0にして拡大する
				float	zx		= ptcl_scale.x*pos_scale.x;
				float	zy		= ptcl_scale.y*pos_scale.y;
				bb0.x	*= zx;
				bb0.y	*= zx;
				bb0.z	*= zx;
				bb1.x	*= zy;
				bb1.y	*= zy;
				bb1.z	*= zy;


				// 頂点座標書きこみ
				SetVtxPos( ptcl_offset , ref tpos , ref bb0 , ref bb1 );
				rymFXParticle2Base.SetVtxUV( uvs , ptcl_offset , ref uv_tl , ref uv_br );
				if( update_color ) {
					rymFXParticle2Base.SetVtxColor( colors , ptcl_offset , ref vcolor );
				}
				else {
					rymFXParticle2Base.SetVtxAlpha( colors , ptcl_offset , ref vcolor );
				}


				// Stops once every live particle in this block has been handled.
				if( --use_count == 0 ) { break; }
			}
		}
	}





};



/// <summary>
/// Part 1: 6 blocks of 16 slots give 96 quads; each burst emits 6 particles and m_max_ptcl_num is
/// 90.
/// </summary>
class EeL_btl_crumble02_km03_a03p1 : rymFXParticle2Base
{

	/// <summary>
	/// fv0 and fv1 are fixed at spawn: a world-space drift per frame and an accumulating per-frame
	/// pull.
	/// </summary>
	class Ptcl
	{
		public float frame = float.MaxValue;

		public Vector3		pos;
		public Vector3		init_pos;
		public float		life;
		public Vector3		speed;
		public Quaternion	rot;
		public float		scale_x, scale_y;
		public uint			unique;
		public Vector3		fv0, fv1;
	};

	class Block
	{
		public int			use_count;
		public int			idx_top;
		public Ptcl[]		ptcls = new Ptcl[16];
		public Block( int idx )
		{
			idx_top = idx;
			for( int i = 0 ; i < 16 ; ptcls[i++] = new Ptcl() ) {}
		}
	};

	Block[]		m_blocks = new Block[6];



	//─────────────────────────────────────────

	public EeL_btl_crumble02_km03_a03p1() : base(1) {}




	/// <summary>
	/// Tints all three colour channels by the same factor.
	/// </summary>
	public override void Init()
	{
		// 最大パーティクル数
		m_max_ptcl_num	= 90;

		Vector2[] texcoords = new Vector2[]{
					new Vector2( 0 , 0 ) ,
					new Vector2( 0 , 0 ) ,
					new Vector2( 0 , 0 ) ,
					new Vector2( 0 , 0 ) ,
				};
		InitMesh( 96 , new Color( 0.5029350f , 0.5029350f , 0.5029350f , 1.0f )*m_plug.real_color , texcoords );


		for( int i = 0 ; i < 6 ; ++i ) {
			m_blocks[i] = new Block( i*64 );
		}
	}

	

	public override void Update( Camera camera , float elapsed_frame )
	{
		_SimulatePtcl( elapsed_frame , m_fx.GetCurFrame() , true );

		m_mesh.vertices		= m_verts;
		m_mesh.uv			= m_uvs;
	}




	/// <summary>
	/// Reads the transform's rotation and lossyScale once per emission call and bakes them into
	/// each new particle's drift vectors.
	/// </summary>
	void _SimulatePtcl( float elapsed_frame , float cur_frame , bool enable_skip )
	{
		float local_frame	= cur_frame - m_plug.start;


		// 発生処理のチェック
		bool is_enabled	= m_plug.IsEnable( cur_frame );
		if( is_enabled && CanEmit() ) {
			m_emit_frame -= elapsed_frame;
			if( m_emit_frame <= 0.0f ) {
				Vector3		pivot	= m_plug.transform.position;
				Transform	t		= m_plug.transform;

				Quaternion	q		= t.rotation;

				rymMatrix3x3	mat;
				mat			= new rymMatrix3x3();
				mat.FromQuaternion( ref q );

				Vector3	scale		= t.lossyScale;

				// A scale of 1 on every axis is flagged by setting scale.x to float.MaxValue, so
				// the per-particle multiplications below are skipped.
				if( Mathf.Abs(1.0f - scale.x) < 0.000001f && Mathf.Abs(1.0f - scale.y) < 0.000001f && Mathf.Abs(1.0f - scale.z) < 0.000001f ) {
					scale.x	= float.MaxValue;
				}


				while( m_emit_frame <= 0.0f ) {

					float frame			= local_frame;
					float emit_rate		= frame / m_plug.frame_num;
					float emit_frame	= -m_emit_frame;


					for( int l0 = 6 ; l0 > 0 ; l0-- )
					{
						// 寿命
						float	life	= 45 + m_rand.GetFloatSymmetry( 15.0f );
						if( emit_frame > life ) { continue; }

						// 空きパーティクルを探してくる
						Ptcl	 ptcl	= null;
						int		find_x	= m_find_x;
						int		find_y	= m_find_y;
						for( int num = 96 ; num > 0 ; )
						{
							Block	block	= m_blocks[find_y];

							for( ; find_x < 16 ; ++find_x , --num ) {
								if( block.ptcls[find_x].frame == float.MaxValue ) {
									ptcl	= block.ptcls[find_x];

									block.use_count ++;
									m_active_num ++;

									m_find_x	= find_x+1;
									m_find_y	= find_y;
									num			= 0;	// ループ抜ける
									break;
								}
							}
							find_x	= 0;

							if( ++find_y >= 6 ) {
								find_y = 0;
							}
						}
						m_find_x	= find_x;
						m_find_y	= find_y;

						if( ptcl == null ) { continue; }

						ptcl.life		= life;
						ptcl.frame		= -emit_frame;
						ptcl.init_pos	= pivot;


						// 移動率
						mat.GetRotate( out ptcl.fv0 , 0.0f , 0.04f , -0.04f );
						if( scale.x != float.MaxValue ) {
							ptcl.fv0.x *= scale.x;
							ptcl.fv0.y *= scale.y;
							ptcl.fv0.z *= scale.z;
						}

						mat.GetRotate( out ptcl.fv1 , 0.0f , -0.002f , 0.0f );
						if( scale.x != float.MaxValue ) {
							ptcl.fv1.x *= scale.x;
							ptcl.fv1.y *= scale.y;
							ptcl.fv1.z *= scale.z;
						}


						// 発生位置
						ptcl.pos.x	= m_rand.GetFloatSymmetry( 1.0f );
						ptcl.pos.y	= m_rand.GetFloatSymmetry( 0.25f );
						ptcl.pos.z	= 0.0f;


						// 回転
						float		z	= m_rand.GetFloatSymmetry( Mathf.PI*2.0f );
						Quaternion	rot;
						rymUtil.QuaternionZXY( out rot , z , 0.0f , 0.0f );
						ptcl.rot	= rot;


						// 移動方向
						ptcl.speed = ptcl.pos;
						ptcl.speed.Normalize();
						rymUtil.RotateZXY( ref ptcl.speed , m_rand.GetFloatSymmetry( Mathf.PI/6.0f ) , m_rand.GetFloatSymmetry( Mathf.PI/6.0f ) , m_rand.GetFloatSymmetry( Mathf.PI/6.0f ) );

						// Width and height get independent offsets, so quads are not square.
						float	s0	= 0.2f + m_rand.GetFloatSymmetry( 0.125f );
						float	s2	= 0.2f + m_rand.GetFloatSymmetry( 0.125f );

						ptcl.scale_x	= s0;
						ptcl.scale_y	= s2;

						ptcl.unique	= m_rand.GetUIntMax();
					}


					m_emit_frame += 2.0f;
				}
			}
		}


		// シミュレートだけする
		_SimulatePtcl( elapsed_frame );
	}





	void _SimulatePtcl( float elapsed_frame )
	{
		// TRS取得
		Vector3		pivot , pos_scale , tpos , bb0 , bb1;
		Quaternion	prot;
		rymMatrix3x3	lmat;
		bool is_scaled = GetTRS( out pivot , out prot , out pos_scale , out lmat , out tpos , out bb0 , out bb1 );

		bool enable_sim = elapsed_frame > 0;



		Vector2		uv_idx_tl	= new Vector2( 0.0f , 0.0f );
		Vector2		uv_idx_br	= new Vector2( 1.0f , 1.0f );
		Vector2		uv_tl = new Vector2();
		Vector2		uv_br = new Vector2();

		// Only RGB is tinted and alpha is passed through, so this part does not fade. When neither
		// colour flag is set, vertex colours are left as they are.
		Color		col		= new Color( m_plug.real_color.r*0.5029350f , m_plug.real_color.g*0.5029350f , m_plug.real_color.b*0.5029350f , m_plug.real_color.a );
		bool		update_color	= m_plug.update_color || m_update_color;


		Quaternion		ptcl_rot = new Quaternion();
		Vector3			ptcl_scale	= new Vector3( 1.0f , 1.0f , 1.0f );


		// 書き込みバッファ
		Vector2[]	uvs		= m_uvs;
		Color[]		colors	= m_colors;


		foreach( Block block in m_blocks )
		{
			if( block == null ) { break; }
			if( block.use_count == 0 ) { continue; }


			int		use_count	= block.use_count;

			for( int l0 = 15 ; l0 >= 0 ; --l0 )
			{
				Ptcl	 ptcl	= block.ptcls[l0];


				// 使用中か
				if( ptcl.frame == float.MaxValue ) { continue; }


				int	ptcl_offset	= block.idx_top + (l0<<2);


				// フレームを進める
				float	frame	= ptcl.frame;
				float	ratio;
				if( enable_sim ) {
					float	add_frame;
					if( frame >= 0.0f ) {
						add_frame		= elapsed_frame;
						ptcl.frame		= frame += add_frame;
					}
					else {
						add_frame		= -frame;
						ptcl.frame		= frame = add_frame;
					}

					// 寿命が来た
					if( ptcl.frame > ptcl.life ) {
						ClearVtx( ptcl_offset );
						ptcl.frame = float.MaxValue;

						block.use_count--;
						m_active_num--;

						if( --use_count == 0 ) { break; }
						continue;	// マトリクス計算とかやりたくないのでここで次のループへ
					}


					// ループ用の経過割合？
					frame	= ptcl.frame;
					ratio	= frame / ptcl.life;


					// 移動
					float step	= 0.04f * add_frame;

					ptcl.pos.x = ptcl.pos.x + ptcl.speed.x*step;
					ptcl.pos.y = ptcl.pos.y + ptcl.speed.y*step;
					ptcl.pos.z = ptcl.pos.z + ptcl.speed.z*step;
				}
				else {
					frame	= ptcl.frame;
					ratio	= frame / ptcl.life;
				}

				ptcl_rot	= ptcl.rot;


				// スケール値計算
				{
					float	s	= ratio;

					// Shrinks quadratically to 20% at death. At ratio 0.5, size is 0.8 of base.
					s	*= s;
					ptcl_scale.x	= ptcl.scale_x * (1.0f - 0.8f*s);
					ptcl_scale.y	= ptcl.scale_y * (1.0f - 0.8f*s);
				}


				//─────────────────
				// UV
				if( (ptcl.unique & 0x00010000) == 0 ) {
					uv_tl.x = uv_idx_br.x;
					uv_br.x = uv_idx_tl.x;
				}
				else {
					uv_tl.x = uv_idx_tl.x;
					uv_br.x = uv_idx_br.x;
				}

				if( (ptcl.unique & 0x00020000) == 0 ) {
					uv_tl.y = uv_idx_br.y;
					uv_br.y = uv_idx_tl.y;
				}
				else {
					uv_tl.y = uv_idx_tl.y;
					uv_br.y = uv_idx_br.y;
				}



				//─────────────────
				// 頂点座標など行列計算

				// ワールド座標取得（TRS加味）
				if( is_scaled ) {
					tpos.x	= ptcl.pos.x*pos_scale.x;
					tpos.y	= ptcl.pos.y*pos_scale.y;
					tpos.z	= ptcl.pos.z*pos_scale.z;
				}
				else {
					tpos	= ptcl.pos;
				}

				lmat.GetRotate( out tpos , ref tpos );	// ローカルの回転を加味
				tpos.x	+= pivot.x;
				tpos.y	+= pivot.y;
				tpos.z	+= pivot.z;


				// 移動一括加算のやつ（地面になじんだ状態でするのでここ）
				float	time	= ptcl.frame;
				tpos.x	+= time*ptcl.fv0.x;
				tpos.y	+= time*ptcl.fv0.y;
				tpos.z	+= time*ptcl.fv0.z;

				float	t	= time*0.5f*(time+1);
				tpos.x	+= t*ptcl.fv1.x;
				tpos.y	+= t*ptcl.fv1.y;
				tpos.z	+= t*ptcl.fv1.z;



				// パーティクルの回転を取得
				Rot2VecBB( out bb0 , out bb1 , ref ptcl_rot );


				// カメラとローカル変換を考慮
				tpos.x	-= pivot.x;
				tpos.y	-= pivot.y;
				tpos.z	-= pivot.z;


				// 基準を 0,0にして拡大する
				float	zx		= ptcl_scale.x*pos_scale.x;
				float	zy		= ptcl_scale.y*pos_scale.y;
				bb0.x	*= zx;
				bb0.y	*= zx;
				bb0.z	*= zx;
				bb1.x	*= zy;
				bb1.y	*= zy;
				bb1.z	*= zy;


				// 頂点座標書きこみ
				SetVtxPos( ptcl_offset , ref tpos , ref bb0 , ref bb1 );
				rymFXParticle2Base.SetVtxUV( uvs , ptcl_offset , ref uv_tl , ref uv_br );
				if( update_color ) {
					rymFXParticle2Base.SetVtxColor( colors , ptcl_offset , ref col );
				}


				if( --use_count == 0 ) { break; }
			}
		}
	}





};

}
