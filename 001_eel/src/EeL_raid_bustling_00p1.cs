/*
 * Keeps a one-block pool of 16 billboard particles that sit at random offsets around the plug and
 * sway along their own vector. update_particle emits two particles every 25 frames while the plug
 * is enabled and CanEmit allows it. update_ptcl ages and fades each live particle and writes its
 * four vertices, UVs and colors. The sway vector is built from the emitter's rotation and lossy
 * scale at emission and stored per particle, so later emitter changes do not alter it. Free slots
 * hold frame float.MaxValue, and use_count and m_active_num follow claims and expiries. Init must
 * run before Update.
 */
using UnityEngine;
using rhyme;

namespace eel {
class EeL_raid_bustling_00p1 : rhyme.rymFXParticle2Base
{//class EeL_raid_bustling_00p1
	//--------
	//private
	const int MAX_PTCL_BLOCK_NUM = 1;
	const int MAX_PTCL_NUM = 16;
	const float EMIT_FRAME = 25.0f;
	class Ptcl
	{//class Ptcl
		//--------
		//public
		public Vector3		pos				;//自己移動成分
		public Vector3		init_pos		;//初期放出位置
		public float		life			;//寿命(frame)
		public float		scale_x			;//大きさ
		public float		scale_y			;//大きさ
		/// <summary>
		/// Random bits; only 0x10000 is read, to decide whether the quad's x texture coordinates
		/// are mirrored.
		/// </summary>
		public uint			unique			;//ユニークな値
		/// <summary>
		/// Sway amplitude and direction, fixed at emission; update_ptcl adds it times a sine of the
		/// age after rotation and translation.
		/// </summary>
		public Vector3		fv0				;//揺れ幅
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
		/// Slot j writes the four vertex indices starting at idx_top + j*4.
		/// </summary>
		public int		idx_top;//VtxIndexの先頭
		public Ptcl[]	ptcls = new Ptcl[EeL_raid_bustling_00p1.MAX_PTCL_NUM];//バッファ
		/// <summary>
		/// Slots are allocated once here and reused, so emission never allocates.
		/// </summary>
		public Block( int idx )
		{
			idx_top = idx;
			for ( int i = 0 ; i < EeL_raid_bustling_00p1.MAX_PTCL_NUM ; ++i )
			{
				ptcls[i] = new Ptcl();
			}
		}
	};//class Block
	//--------
	Block[]	m_blocks = new Block[EeL_raid_bustling_00p1.MAX_PTCL_BLOCK_NUM]; //バッファブロック
	//public
	public EeL_raid_bustling_00p1() : base( 1 ) {}
	//--------
	//! 初期化
	public override void Init()
	{//Init()
		m_max_ptcl_num = 3;
		Vector2[] params_uv = {
			new Vector2(),
			new Vector2(),
			new Vector2(),
			new Vector2(),
		};
		base.InitMesh( EeL_raid_bustling_00p1.MAX_PTCL_NUM, new Color(0.502935f,0.502935f,0.491194f,1.000000f) * m_plug.real_color, params_uv );
		for ( int i = 0 ; i < EeL_raid_bustling_00p1.MAX_PTCL_BLOCK_NUM ; ++i )
		{
			// Block i's vertices start at i*64, so the single block starts at 0.
			m_blocks[i] = new Block( i * ( EeL_raid_bustling_00p1.MAX_PTCL_NUM << 2 ) );
		}
	}//Init()
	//--------
	//! ポリゴン描画更新
	public override void Update( Camera camera, float elapsed_frame )
	{//Update()
		// Both emission and the particle pass finish inside this call, before vertices and UVs
		// reach the mesh.
		update_particle( elapsed_frame, m_fx.GetCurFrame(), true ); //パーティクルの更新
		m_mesh.vertices = m_verts;
		m_mesh.uv = m_uvs;
	}//Update()
	//--------
	void update_particle( float elapsed_frame, float cur_frame, bool enable_skip )
	{
		//--------
		float start    = cur_frame - m_plug.start;
		bool  enable   = m_plug.IsEnable(cur_frame);
		//--------
		//! 放出開始
		if ( enable && CanEmit() )
		{
			// The countdown carries over between calls; elapsed time comes off here, and each
			// batch adds EMIT_FRAME back.
			m_emit_frame -= elapsed_frame;
			// Example: m_emit_frame 5 and elapsed 40 give -35. Batches are made at -35 and -10,
			// then the loop stops at 15.
			if ( m_emit_frame <= 0.0f )
			{//発射秒を超えているか
				Vector3 ppos = m_plug.transform.position;
				//--------
				Quaternion qrot = m_plug.transform.rotation;
				rhyme.rymMatrix3x3 baseRotm = new rhyme.rymMatrix3x3();
				baseRotm.FromQuaternion( ref qrot );
				// Scaling of fv0 is turned on only when some lossy scale axis differs from 1 by at
				// least 1e-6, so an unscaled emitter skips the multiplies.
				Vector3 mult   = m_plug.transform.lossyScale;
				bool mult_on = false;
				if ( Mathf.Abs( 1.000000f - mult.x ) >= 1.0E-06f ) mult_on = true;
				if ( Mathf.Abs( 1.000000f - mult.y ) >= 1.0E-06f ) mult_on = true;
				if ( Mathf.Abs( 1.000000f - mult.z ) >= 1.0E-06f ) mult_on = true;
				//--------
				while( m_emit_frame <= 0.0f )
				{//現在フレーム分にパーティクルを目一杯処理するまで
					//エフェクトの相対位置
					float t    = start;
					float head = t / m_plug.frame_num;
					//! 1. パーティクル放出
					{
						int emit = 2;
						// veloc2 is this batch's lateness in frames. A particle whose life is
						// shorter than that is skipped, and the others start with frame -veloc2 so
						// their first pass catches up.
						float veloc2 = -m_emit_frame;
						for ( ; emit > 0 ; --emit )
						{//25フレームに2発の弾を放出
							//パーティクルの生存時間
							float life = 50.000000f + m_rand.GetFloatSymmetry( 10.000000f );
							//--------
							if ( veloc2 <= life )
							{//減衰時間の範囲内に収めて発射する
								//--------
								Ptcl ptcl = null;
								int ifind_x;
								int ifind_y;
								//一気にループが終わる設計
								//--------
								ifind_x = m_find_x;
								ifind_y = m_find_y;
								// Examines at most every slot once, from the stored cursor and
								// wrapping across blocks. j is forced to 0 on a hit. When every
								// slot is taken, ptcl stays null and the particle is dropped.
								for ( int u=MAX_PTCL_BLOCK_NUM * EeL_raid_bustling_00p1.MAX_PTCL_NUM, j = u ; j > 0 ; )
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
								m_find_x = ifind_x;
								m_find_y = ifind_y;
								// Only a claimed slot is filled; the batch timing advances whether
								// or not one was found.
								if ( ptcl != null )
								{
									//寿命
									ptcl.life = life;
									//生存時間
									ptcl.frame = -veloc2;
									ptcl.init_pos = ppos;
									//発射方向
									baseRotm.GetRotate( out ptcl.fv0, 0.040000f, 0.050000f, 0.000000f );
									if ( mult_on )
									{//各要素ごとに乗算
										ptcl.fv0.x *= mult.x;
										ptcl.fv0.y *= mult.y;
										ptcl.fv0.z *= mult.z;
									}
									//--------
									//3. 自己移動速度を決める
									ptcl.pos.x = m_rand.GetFloatSymmetry( 0.5f );
									ptcl.pos.y = 0.000000f;
									ptcl.pos.z = m_rand.GetFloatSymmetry( 2.500000f );
									//大きさ
									float scale_x;
									float scale_y;
									//--------
									float random_scale    = m_rand.GetFloatSymmetry( 0.250000f );
									scale_x    =  3.000000f + random_scale;
									scale_y    =  1.500000f + random_scale;
									ptcl.scale_x = scale_x;
									ptcl.scale_y = scale_y;
									ptcl.unique  = m_rand.GetUIntMax();
								}
							}
						}
						// Advancing the countdown here is what ends the while loop once it is
						// positive.
						m_emit_frame += EeL_raid_bustling_00p1.EMIT_FRAME;
					}//現在フレーム内のパーティクル放出
				}//現在フレーム分にパーティクルを目一杯処理するまで
			}
		}//有効か
		//--------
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
		// Offsets are multiplied by scale only when GetTRS returns true; rotm and trans place them
		// below.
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
		Vector3    rot          = new Vector3( 1.000000f, 0.000000f, 0.000000f );
		// Fixed right and up axes, copied for each particle and passed to Rot2Vec with the plug
		// rotation matrix.
		Vector3    upv          = new Vector3( 0.000000f, 1.000000f, 0.000000f );
		Vector3    bb_scale     = new Vector3( 1.000000f, 1.000000f, 1.000000f );
		Vector2[ ] verUVs       = m_uvs;
		Color[ ]   verCols      = m_colors;
		//--------
        for ( int i = 0 ; i < MAX_PTCL_BLOCK_NUM ; ++i )
        {//バッファの更新
			Block block = m_blocks[i];
			if ( block == null ) break;
			//--------
			if ( block.use_count > 0 )
			{
				// count stops the slot walk, which runs from 15 down, once every live particle of
				// the block has been seen.
				int count = block.use_count;
				//--------
				for ( int j = MAX_PTCL_NUM - 1 ; j >= 0 ; --j )
				{//--------
					Ptcl ptcl = block.ptcls[j];
					if ( ptcl.frame == float.MaxValue ) continue; //--------[!break!]
					// Four vertices per slot: slot 2 writes indices 8 to 11.
					int  idx  = block.idx_top + ( j << 2 );
					//--------
					//! 3. 指定フレーム経過で発射終了
					float t;
					float lt;
					if ( is_frame )
					{//no_dethpause
						//経過フレームを進める
						if ( ptcl.frame >= 0.0f )
						{
							// t briefly holds the age step (elapsed_frame, or the catch-up lag on
							// the first pass) before it is overwritten with the life fraction.
							t       = elapsed_frame;
							ptcl.frame += t;
						}
						else
						{//初めの到達フレームに加算
							t       = -ptcl.frame;
							ptcl.frame = t;
						}
						//--------
						if ( ptcl.frame > ptcl.life )
						{
							// An expired slot is cleared from the vertex buffer, marked free and
							// taken off both counters.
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
						t       = lt  / ptcl.life;
					}
					else
					{//depthpause
						lt   = ptcl.frame;
						t       = lt  / ptcl.life;
					}
					//--------
					//! 4. 更新 & 新しい構造体へポリゴン情報コピー
					//--------
					//パーティクルの相対位置
					Vector3 vertex;
					Vector3 param_rgt;
					Vector3 param_up;
					//--------
					param_rgt = rot;
					param_up = upv;
					//大きさ
					bb_scale.x = ptcl.scale_x;
					bb_scale.y = ptcl.scale_y;
					//--------
					//カラー
					{//不透明度(frame)
						float a;
						// Opacity fades in over 80% of life and out over the last 20%: t 0.4 gives
						// 0.5, and t 0.9 gives 1 - 0.1*5 = 0.5.
						if ( t < 0.800000f )
						{
							t *= 1.250000f;
							a = t;
						}
						else
						{
							t = (t-0.800000f) * 5.000000f;
							a = 1.0f-t;
						}
						scol.a = color.a * a;
					}
					//UV反転
					if ( ( ptcl.unique & 0x10000u ) == 0 )
					{
						// A clear 0x10000 bit swaps the x texture coordinates, mirroring the quad.
						uv0.x = uV1.x;
						uv1.x = uV0.x;
					}
					else
					{
						uv0.x = uV0.x;
						uv1.x = uV1.x;
					}
					// The y texture coordinates are never flipped in this part.
					uv0.y = uV0.y;
					uv1.y = uV1.y;
          			//--------
					//頂点
					vertex = ptcl.pos;
					//bbの座標変換で必要
					if ( is_scale == true )
					{//スケールが乗算されている＝親子関係あり
						vertex.x = vertex.x * scale.x;
						vertex.y = vertex.y * scale.y;
						vertex.z = vertex.z * scale.z;
					}
					// The offset is scaled (only when is_scale) and turned by the plug rotation
					// before translation.
					rotm.GetRotate( out vertex, ref vertex );
					vertex.x += trans.x;
					vertex.y += trans.y;
					vertex.z += trans.z;
					// sin(lt*0.349066) repeats about every 18 frames, so a 50-frame life sways a
					// little under three times. fv0 is added after rotation and is not multiplied
					// by the GetTRS scale.
					vertex.x += rymSinCos.Sin( lt * 0.349066f ) * ptcl.fv0.x;
					vertex.y += rymSinCos.Sin( lt * 0.349066f ) * ptcl.fv0.y;
					vertex.z += rymSinCos.Sin( lt * 0.349066f ) * ptcl.fv0.z;
					// Removing trans leaves the vertex relative to the plug position, with the
					// sway kept.
					vertex.x -= trans.x;
					vertex.y -= trans.y;
					vertex.z -= trans.z;
					//--------
					//法線
					base.Rot2Vec( ref param_rgt, ref param_up , ref rotm );
					{//大きさ(スケール)を含んだ状態へ
						float s0;
						float s1;
						// The right axis takes the x size and the up axis the y size, each
						// multiplied by the plug scale on that axis.
						s0 = bb_scale.x * scale.x;
						s1 = bb_scale.y * scale.y;
						param_rgt.x *= s0;
						param_rgt.y *= s0;
						param_rgt.z *= s0;
						param_up.x *= s1;
						param_up.y *= s1;
						param_up.z *= s1;
					}
					
					base.SetVtxPos( idx, ref vertex, ref param_rgt, ref param_up );
					//--------
					//UV
					rhyme.rymFXParticle2Base.SetVtxUV( verUVs, idx, ref uv0, ref uv1 );
					//--------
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
}//class EeL_raid_bustling_00p1
}//namespace
