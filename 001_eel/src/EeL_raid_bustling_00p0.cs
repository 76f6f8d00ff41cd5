/*
 * Runs a pool of 16 billboard particles in one block, with four vertices per slot. Each Update
 * call first lets update_particle emit batches of five on a 5-frame countdown, as long as the plug
 * is enabled and CanEmit allows it. It then has update_ptcl age, move, resize and fade each live
 * particle and write it into the shared vertex, UV and color arrays. Update then copies the
 * vertices and UVs into the mesh. A slot is free while its frame is float.MaxValue; a claim raises
 * use_count and m_active_num, and expiry lowers both. Init must run before Update, because the
 * emission scan reads m_blocks without a null check.
 */
using UnityEngine;
using rhyme;

namespace eel {
class EeL_raid_bustling_00p0 : rhyme.rymFXParticle2Base
{//class EeL_raid_bustling_00p0
	//--------
	//private
	const int MAX_PTCL_BLOCK_NUM = 1;
	const int MAX_PTCL_NUM = 16;
	/// <summary>
	/// Frames between emission batches; update_particle adds this to m_emit_frame once for each
	/// batch it makes.
	/// </summary>
	const float EMIT_FRAME = 5.0f;
	/// <summary>
	/// One pooled particle. pos is its offset from the plug and is moved every pass. frame is its
	/// age: negative while a late start still has to be caught up, and float.MaxValue while the
	/// slot is free.
	/// </summary>
	class Ptcl
	{//class Ptcl
		//--------
		//public
		public Vector3		pos		;//自己移動成分
		public Vector3		init_pos;//初期放出位置
		public float		life	;//寿命(frame)
		public Vector3		speed	;//速度
		public Quaternion	rot		;//回転行列
		public float		scale_x	;//大きさ
		public float		scale_y	;//大きさ
		/// <summary>
		/// Random bits drawn at emission; update_ptcl tests 0x10000 and 0x20000 to decide whether
		/// to mirror the texture on x and on y.
		/// </summary>
		public uint			unique	;//ユニークな値
		/// <summary>
		/// 未使用は3.402823E+38
		/// </summary>
		public float		frame = float.MaxValue;//経過時間
	};//class Ptcl
	//--------
	class Block
	{//class Block
		//--------
		//public
		public int		use_count;//生存数
		/// <summary>
		/// Slot j of this block writes the four vertex indices starting at idx_top + j*4.
		/// </summary>
		public int		idx_top;//VtxIndexの先頭
		public Ptcl[]	ptcls = new Ptcl[EeL_raid_bustling_00p0.MAX_PTCL_NUM];//バッファ
		/// <summary>
		/// All slots are allocated here and then reused, so emission only resets fields and never
		/// allocates.
		/// </summary>
		public Block( int idx )
		{
			idx_top = idx;
			for ( int i = 0 ; i < EeL_raid_bustling_00p0.MAX_PTCL_NUM ; ++i )
			{
				ptcls[i] = new Ptcl();
			}
		}
	};//class Block
	//--------
	Block[]	m_blocks = new Block[MAX_PTCL_BLOCK_NUM]; //バッファブロック
	//public
	public EeL_raid_bustling_00p0() : base( 0 ) {}
	//--------
	//! 初期化
	public override void Init()
	{//Init()
		m_max_ptcl_num = 15;
		Vector2[] params_uv = {
			new Vector2(),
			new Vector2(),
			new Vector2(),
			new Vector2(),
		};
		// The tint uses the same per-channel factors that update_ptcl applies to real_color on
		// every pass.
		base.InitMesh( EeL_raid_bustling_00p0.MAX_PTCL_NUM, new Color(0.502935f,0.502935f,0.491194f,1.000000f) * m_plug.real_color, params_uv );
		for ( int i = 0 ; i < EeL_raid_bustling_00p0.MAX_PTCL_BLOCK_NUM ; ++i )
		{
			// Block i starts at vertex i*64 (16 slots times four vertices), so the single block
			// starts at 0.
			m_blocks[i] = new Block( i * ( EeL_raid_bustling_00p0.MAX_PTCL_NUM << 2 ) );
		}
	}//Init()
	//--------
	//! ポリゴン描画更新
	public override void Update( Camera camera, float elapsed_frame )
	{//Update()
		// Emission and the per-particle pass both run inside this call, so m_verts and m_uvs are
		// complete before they go to the mesh.
		update_particle( elapsed_frame, m_fx.GetCurFrame(), true ); //パーティクルの更新
		m_mesh.vertices = m_verts;
		m_mesh.uv = m_uvs;
	}//Update()
	//--------
	void update_particle( float elapsed_frame, float cur_frame, bool enable_skip )
	{//update_particle()
		float start    = cur_frame - m_plug.start;
		bool  enable   = m_plug.IsEnable(cur_frame);
		//! 放出開始
		if ( enable && CanEmit() )
		{
			// m_emit_frame is a countdown that carries over between calls. Elapsed time is taken
			// off here, and each batch adds EMIT_FRAME back, so one long frame can produce several
			// batches.
			m_emit_frame -= elapsed_frame;
			// Example: m_emit_frame 1 and elapsed 12 give -11. Batches are made at -11, -6 and -1,
			// and the loop stops at 4, so those three batches start 11, 6 and 1 frames late.
			if ( m_emit_frame <= 0.0f )
			{//発射秒を超えているか
				//エミッタ位置
				Vector3 ppos = m_plug.transform.position;
				//--------
				while( m_emit_frame <= 0.0f )
				{//現在フレーム分にパーティクルを目一杯処理するまで
					//エフェクトの相対位置
					float t    = start;
					float head = t / m_plug.frame_num;
					//! 1. パーティクル放出
					{
						int emit = 5;
						// veloc2 is how many frames late this batch is. It is stored as a negative
						// frame so the first update_ptcl pass can age the particle by that lag.
						float veloc2 = -m_emit_frame;
						for ( ; emit > 0 ; --emit )
						{//1回に5発の弾を放出
							//パーティクルの生存時間
							float life = 30.000000f + m_rand.GetFloatSymmetry( 15.000000f );

							// A particle whose lateness already exceeds its life would be dead on
							// arrival, so no slot is spent on it.
							if ( veloc2 <= life )
							{//減衰時間の範囲内に収めて発射する
								//--------
								Ptcl ptcl = null;
								//一気にループが終わる設計
								int ifind_x;
								int ifind_y;
								//--------
								ifind_x = m_find_x;
								ifind_y = m_find_y;
								// Examines at most every slot once, starting from the stored
								// cursor and wrapping across blocks. j counts the slots examined
								// and is forced to 0 on a hit. With no free slot, ptcl stays null
								// and the particle is dropped, but the batch timing still
								// advances.
								for ( int u=MAX_PTCL_BLOCK_NUM * EeL_raid_bustling_00p0.MAX_PTCL_NUM, j = u ; j > 0 ; )
								{
									Block block = m_blocks[ifind_y];
									for ( ; ifind_x < MAX_PTCL_NUM ; ++ifind_x, --j )
									{
										if ( block.ptcls[ifind_x].frame == float.MaxValue )
										{
											ptcl = block.ptcls[ifind_x];
											block.use_count++;
											m_active_num++;
											m_find_x = ifind_x + 1;
											m_find_y = ifind_y;
											//--------
											j = 0;
											break;
										}
									}
									ifind_x = 0;
									if ( ++ifind_y >= MAX_PTCL_BLOCK_NUM ) ifind_y = 0;
								}
								//--------
								m_find_x = ifind_x;
								m_find_y = ifind_y;
								// The negative frame set on a claimed slot is resolved by the
								// update_ptcl call that ends this same method.
								if ( ptcl != null )
								{
									//寿命
									ptcl.life = life;
									//生存時間
									ptcl.frame = -veloc2;
									ptcl.init_pos = ppos;
									//--------
									//3. 自己移動速度を決める
									ptcl.pos.x = m_rand.GetFloatSymmetry( 3.000000f );
									ptcl.pos.y = 0.000000f;
									ptcl.pos.z = m_rand.GetFloatSymmetry( 2.500000f );
									{//DIR_LOCALそれぞれが不規則
										// Every particle gets its own billboard rotation: PI/2
										// plus a random spread drawn with a 1.5*PI argument.
										float Y = Mathf.PI * 0.500000f + m_rand.GetFloatSymmetry( Mathf.PI * 1.500000f );
										rhyme.rymUtil.QuaternionZXY( out ptcl.rot, Y, 0.0f, 0.0f );
									}
									ptcl.speed.x = 0.000000f;
									ptcl.speed.y = 0.000000f;
									// speed starts as (0,0,-1), is turned by three random angles
									// drawn with PI/6, and is then scaled by 3 plus a random value
									// drawn with 2.
									ptcl.speed.z = -1.000000f;
									rhyme.rymUtil.RotateZXY( ref ptcl.speed, m_rand.GetFloatSymmetry(Mathf.PI/6.000000f), m_rand.GetFloatSymmetry(Mathf.PI/6.000000f), m_rand.GetFloatSymmetry(Mathf.PI/6.000000f) );
									{//初速に加速度を乗算
										float u = 3.000000f + m_rand.GetFloatSymmetry( 2.000000f );
										ptcl.speed.x *= u;
										ptcl.speed.y *= u;
										ptcl.speed.z *= u;
									}
									//大きさ
									float scale_x;
									float scale_y;
									//--------
									//変化率
									float random_scale = m_rand.GetFloatSymmetry( 0.5f );
									scale_x =  2.5f + random_scale;
									scale_y =  2.5f + random_scale;
									ptcl.scale_x = scale_x;
									ptcl.scale_y = scale_y;
									ptcl.unique = m_rand.GetUIntMax();
								}
							}
						}
						// This step ends the while loop once the countdown is positive again; the
						// batch counts even when slots ran out.
						m_emit_frame += EeL_raid_bustling_00p0.EMIT_FRAME;
					}//現在フレーム内のパーティクル放出
				}//現在フレーム分にパーティクルを目一杯処理するまで
			}
		}//有効か
		//パーティクル更新
		update_ptcl( elapsed_frame );
	}//update_particle()
	//--------
	void update_ptcl( float elapsed_frame )
	{//update_ptcl()
		//--------
		Vector3    trans, scale, pos, uaxisx, axisy;
		Quaternion qrot;
		rhyme.rymMatrix3x3 rotm;
		// The code multiplies offsets by the returned scale only when GetTRS returns true; trans
		// and rotm place each offset below.
		bool       is_scale     = GetTRS( out trans, out qrot, out scale, out rotm, out pos, out uaxisx, out axisy );
		//--------
		bool       is_frame     = elapsed_frame > 0.0f;
		Vector2    uV0          = new Vector2( 0.000000f, 0.000000f );
        Vector2    uV1          = new Vector2( 1.000000f, 1.000000f );
		Vector2    uv0          = new Vector2();
		Vector2    uv1          = new Vector2();
		Color      color        = m_plug.real_color;
		Color        scol;
		m_update_color = true;
		// The color channels use the same factors as the Init tint; alpha is set per particle
		// below.
		scol.r = color.r * 0.502935f;
		scol.g = color.g * 0.502935f;
		scol.b = color.b * 0.491194f;
		scol.a = 0.0f;
		bool       is_col       = m_plug.update_color || m_update_color;
		//--------
		Quaternion rot          = new Quaternion();
		Vector3    vup;
		Vector3    vrgt;
		Vector3    bb_scale     = new Vector3( 1.000000f, 1.000000f, 1.000000f );
		Vector2[ ] verUVs       = m_uvs;
		Color[ ]   verCols      = m_colors;
		// With one block this loop runs once; a null block, as before Init, stops it.
		for ( int i = 0 ; i < MAX_PTCL_BLOCK_NUM ; ++i )
		{//バッファの更新
			Block block = m_blocks[i];
			if ( block == null ) break;
			//--------
			if ( block.use_count > 0 )
			{
				// count stops the slot walk, which runs from 15 down to 0, as soon as every live
				// particle in the block has been seen.
				int count = block.use_count;
				//--------
				for ( int j = MAX_PTCL_NUM - 1 ; j >= 0 ; --j )
				{//--------
					Ptcl ptcl = block.ptcls[j];
					if ( ptcl.frame == float.MaxValue ) continue; //--------[!break!]
					// Four vertices per slot: slot 3 of block 0 writes indices 12 to 15.
					int  idx  = block.idx_top + ( j << 2 );
					//--------
					//! 3. 指定フレーム経過で発射終了
					float t;
					float lt;
					if ( is_frame )
					{//no_dethpause
						// step is the age gained on this pass. It is elapsed_frame normally, or
						// the catch-up lag on the first pass: frame -11 becomes 11, with step 11.
						float step;
						//経過フレームを進める
						if ( ptcl.frame >= 0.0f )
						{
							step         = elapsed_frame;
							ptcl.frame  += step;
						}
						else
						{//初めの到達フレームに加算
							step         = -ptcl.frame;
							ptcl.frame   = step;
						}
						// An expired slot has its vertices cleared, is marked free and is taken
						// off both counters; it still uses up one of count.
						if ( ptcl.frame > ptcl.life )
						{
							base.ClearVtx( idx );
							ptcl.frame = float.MaxValue;
							//生存数を減らす
							block.use_count--;
							m_active_num--;
							if ( --count <= 0 ) break;
							continue; //[!break!]
						}
						//--------
						lt   = ptcl.frame;
						t    = lt / ptcl.life;
						//自己移動
						{//減速:-0.04+0.04*(-X^2+2X)
							// a = 2t - t*t rises from 0 to 1 over the life, so d goes from
							// -0.04*step to 0. At t 0.5, a is 0.75 and d is -0.01*step. The
							// negative factor moves the offset against speed and brings it to rest
							// at end of life.
							float a = -t * ( t - 2.0f );
							float d;
							d  = ( -0.04f + 0.04f * a ) * step;
							ptcl.pos.x += ptcl.speed.x * d;
							ptcl.pos.y += ptcl.speed.y * d;
							ptcl.pos.z += ptcl.speed.z * d;
						}
					}
					else
					{//depthpause
						lt   = ptcl.frame;
						t    = lt / ptcl.life;
					}
					//--------
					//! 4. 更新 & 新しい構造体へポリゴン情報コピー
					//--------
					//パーティクルの相対位置
					Vector3 vertex;
					//頂点座標
					rot = ptcl.rot;
					//--------
					{//大きさ(frame)
						float sx;
						float sy;
						float u = t;
						// Size falls from 1 to 0.5 over the first tenth of life, then grows back
						// to 1 by the end. The 1.111111 factor maps 0.1..1 onto 0..1, so t 0.55
						// gives u 0.5 and size 0.75.
						if ( u < 0.100000f )
						{
							u *= 10.0f;
							sx = 1.0f + -0.5f * u;
							sy = 1.0f + -0.5f * u;
						}
						else
						{
							u = (u-0.100000f) * 1.111111f;
							sx = 0.5f + 0.5f * u;
							sy = 0.5f + 0.5f * u;
						}
						bb_scale.x = ptcl.scale_x * sx;
						bb_scale.y = ptcl.scale_y * sy;
					}
					{//不透明度(frame)
						float a;
						// Opacity ramps from 0 to 1 over the first fifth of life, then back to 0
						// by the end; t 0.6 gives 1 - 0.4*1.25 = 0.5. t is reused here as scratch.
						if ( t < 0.200000f )
						{
							t *= 5.0f;
							a = t;
						}
						else
						{
							t = (t-0.200000f) * 1.250000f;
							a = 1.0f-t;
						}
						scol.a = color.a * a;
					}
					//UV反転
					if ( ( ptcl.unique & 0x10000u ) == 0 )
					{
						// A clear 0x10000 bit swaps the x texture coordinates to mirror the quad;
						// the 0x20000 bit does the same for y below.
						uv0.x = uV1.x;
						uv1.x = uV0.x;
					}
					else
					{
						uv0.x = uV0.x;
						uv1.x = uV1.x;
					}
					if ( ( ptcl.unique & 0x20000u ) == 0 )
					{
						uv0.y = uV1.y;
						uv1.y = uV0.y;
					}
					else
					{
						uv0.y = uV0.y;
						uv1.y = uV1.y;
					}
					//--------
					//発射点から進んだ値
					vertex = ptcl.pos;
					//bbの座標変換で必要
					if ( is_scale == true )
					{//スケールが乗算されている＝親子関係あり
						vertex.x = vertex.x * scale.x;
						vertex.y = vertex.y * scale.y;
						vertex.z = vertex.z * scale.z;
					}
					// The offset is scaled first (only when is_scale) and then turned by the plug
					// rotation, before the translation is added.
					rotm.GetRotate( out vertex, ref vertex );
					{//位置のオフセット
						vertex.x += trans.x;
						vertex.y += trans.y;
						vertex.z += trans.z;
					}
					{//加算:0.5 * X * ( X + 1 )
						float a = ( lt
							* 0.5f
							* (lt + 1.000000f)
						);
						// The rise is 0.5*lt*(lt+1)*0.003, so at age 20 it is 210*0.003 = 0.63
						// upward, independent of the life fraction.
						vertex.y += a *  0.003000f;
					}
					// The billboard up and right vectors come from this particle's own rot.
					base.Rot2VecBB( out vup, out vrgt, ref rot );
					// Taking trans off again leaves the vertex relative to the plug position, with
					// the rise kept.
					vertex.x -= trans.x;
					vertex.y -= trans.y;
					vertex.z -= trans.z;
					{//大きさ(スケール)を含んだ状態へ
						float s0;
						float s1;
						// vup takes the x size and vrgt the y size, each multiplied by the plug
						// scale on that axis, before both go to SetVtxPos.
						s0 = bb_scale.x * scale.x;
						s1 = bb_scale.y * scale.y;
						vup.x *= s0;
						vup.y *= s0;
						vup.z *= s0;
						vrgt.x *= s1;
						vrgt.y *= s1;
						vrgt.z *= s1;
					}
					base.SetVtxPos( idx, ref vertex, ref vup, ref vrgt );
					//--------
					rhyme.rymFXParticle2Base.SetVtxUV( verUVs, idx, ref uv0, ref uv1 );
					if ( is_col )
					{
						rhyme.rymFXParticle2Base.SetVtxColor( verCols, idx, ref scol );
					}
					else
					{
						rhyme.rymFXParticle2Base.SetVtxAlpha( verCols, idx, ref scol );
					}
					//--------
					if ( --count <= 0 ) break;
				}//次のパーティクルの更新へ
			}
		}//バッファの更新
	}//update_ptcl()
	//--------
}//class EeL_raid_bustling_00p0
}//namespace
