/*
 * Two particle emitters built on rymFXParticle2Base, each pooling 4 blocks of 16 particles that
 * write four vertices apiece into one mesh. Each Update runs _simulate: while the plug is enabled
 * and CanEmit allows, it counts m_emit_frame down and emits a batch every 2 frames, then
 * simulatePTCL ages live particles, retires expired ones and rewrites their quads, after which
 * Update pushes m_verts and m_uvs to m_mesh. A free slot is marked by frame == FLT_MAX, and the
 * m_find_x/m_find_y cursor carries the slot search across calls. Init must run first, since it
 * builds the mesh and the blocks. The p0 emitter throws its particles along a launch velocity with
 * gravity and shrinks them, while p1 spreads them in a flattened disc, fades them in and out and
 * shrinks then regrows them.
 */
using UnityEngine;
using rhyme;

namespace eel
{
class EeL_btl_crumble02_km06_a05p0 : rymFXParticle2Base
{
	const int BLOCK_NUM = 4;
	const int PTCL_NUM_PER_BLOCK = 16;
	const float FIXED_R = 45f;
	const float FLUCT_R = 15f;
	const float SPEED_Y = 0.04f;
	const float GRAVITY_Y = -0.002f;
	const float SCALE_RATE = 0.2f;
	const float SCALE_RAND = 0.125f;
	public EeL_btl_crumble02_km06_a05p0() : base(0) {}
public override void Init()
{
	m_max_ptcl_num = 60;
	Vector2 uv1;
	Vector2 uv2, uv3, uv4;
			Vector2 uv;
			uv.x = 0f;
			uv.y = 0f;
	uv1 = uv;
			uv.x = 0f;
			uv.y = 0f;
	uv2 = uv;
			uv.x = 0f;
			uv.y = 0f;
	uv3 = uv;
			uv.x = 0f;
			uv.y = 0f;
	uv4 = uv;
	Vector2[] arr_uvs = new Vector2[BLOCK_NUM] { uv1, uv2, uv3, uv4 };
	InitMesh( 4 * PTCL_NUM_PER_BLOCK, new Color(0.502935f, 0.502935f, 0.502935f, 1f) * m_plug.real_color, arr_uvs);
	for ( int i = 0; i < BLOCK_NUM; i++ )
	{
		// Each particle owns four consecutive vertices, so block i starts at vertex i*64; for
		// example, slot 5 of block 2 uses vertices 148 to 151.
		m_blocks[ i ] = new Block( i * 4 * PTCL_NUM_PER_BLOCK );
	}
	}



public override void Update(Camera camera, float elapsed_frame)
{
	_simulate( elapsed_frame, m_fx.GetCurFrame(), true );
	// The Set* helpers write into m_verts and m_uvs, and these arrays are assigned back to the
	// mesh so those writes show up.
	m_mesh.vertices = m_verts;
	m_mesh.uv = m_uvs;
	}



	void _simulate(float elapsed_frame, float cur_frame, bool enable_skip)
	{
		float frame = cur_frame - m_plug.start;
		bool enable = m_plug.IsEnable( cur_frame );
		if ( enable && CanEmit() )
		{
			m_emit_frame -= elapsed_frame;
			// A batch is due once the countdown reaches zero or below, and any leftover negative
			// amount is how late the batch is.
			if ( m_emit_frame <= 0f )
			{
				Vector3 pos = m_plug.transform.position;
				Quaternion rot = m_plug.transform.rotation;
				var mat = new rymMatrix3x3();
				mat.FromQuaternion( ref rot );
				Vector3 scale = m_plug.transform.lossyScale;
				// An identity lossyScale is flagged by setting scale.x to FLT_MAX, which skips the
				// per-axis multiplies on the launch vectors below.
				if ( Mathf.Abs( 1f - scale.x ) < 1e-6f && Mathf.Abs( 1f - scale.y ) < 1e-6f && Mathf.Abs( 1f - scale.z ) < 1e-6f )
				{
					scale.x = rymUtil.FLT_MAX;
				}
				// Each pass emits one batch and adds 2 frames, so a long step catches up: from a
				// countdown of 1 with elapsed 4 it reaches -3, then batches run at lags 3 and 1
				// and the countdown ends at 1.
				while ( m_emit_frame <= 0f )
				{
					float ratio = frame / m_plug.frame_num;
					int remain = BLOCK_NUM;
					float emit_frame = -m_emit_frame;
					for ( ; remain > 0; remain-- )
					{
						float life = FIXED_R + m_rand.GetFloatSymmetry(FLUCT_R);
						// A particle is skipped when its drawn lifetime would already be over by
						// the batch's lag.
						if ( emit_frame <= life )
						{
							Ptcl ptcl = null;
							int find_x = m_find_x;
							int find_y = m_find_y;
							int find_num = BLOCK_NUM * PTCL_NUM_PER_BLOCK;
							// The scan starts at the cursor, walks up to 64 slots and wraps from
							// block 3 back to block 0.
							while ( find_num > 0 )
							{
								Block block = m_blocks[ find_y ];
								while ( find_x < PTCL_NUM_PER_BLOCK )
								{
									if ( block.ptcls[ find_x ].frame == rymUtil.FLT_MAX )
									{
										ptcl = block.ptcls[ find_x ];
										block.use_count++;
										m_active_num++;
										m_find_x = find_x + 1;
										m_find_y = find_y;
										find_num = 0;
										break;
									}
									find_x++;
									find_num--;
								}
								find_x = 0;
								if ( ++find_y >= BLOCK_NUM ) find_y = 0;
							}
							// After a hit, the search has already reset find_x to 0 and moved
							// find_y on, so the cursor is left at slot 0 of the next block; a hit
							// in block 3 leaves it at block 0.
							m_find_x = find_x;
							m_find_y = find_y;

							// When no slot is free, this entry of the batch is dropped.
							if ( ptcl != null )
							{
							ptcl.life = life;
							// A negative frame stores the lag, and the first update in
							// simulatePTCL turns it into the particle's starting age.
							ptcl.frame = -emit_frame;
							// start
							ptcl.init_pos = pos;
							// speed
							mat.GetRotate( out ptcl.fv0, 0f, SPEED_Y,  -SPEED_Y );	// GL
							// fv0 is the per-frame launch velocity, rotated by the emitter
							// rotation taken at spawn time and scaled per axis unless the scale is
							// identity.
							if ( scale.x != rymUtil.FLT_MAX )
							{
								ptcl.fv0.x *= scale.x;
								ptcl.fv0.y *= scale.y;
								ptcl.fv0.z *= scale.z;
							}
							// fv1 is the per-frame acceleration, handled the same way as fv0.
							mat.GetRotate( out ptcl.fv1, 0f, GRAVITY_Y,  0f );	// GL
							if ( scale.x != rymUtil.FLT_MAX )
							{
								ptcl.fv1.x *= scale.x;
								ptcl.fv1.y *= scale.y;
								ptcl.fv1.z *= scale.z;
							}

							// The local offset lies in the XY plane, and its normalised copy,
							// tilted by random ZXY angles drawn with PI/6, becomes the drift
							// direction.
							ptcl.pos.x = m_rand.GetFloatSymmetry(2.5f);
							ptcl.pos.y = m_rand.GetFloatSymmetry(0.8f);
							ptcl.pos.z = 0f;
							// rot
							float rot_z = m_rand.GetFloatSymmetry( 2f * rymUtil.PI );
							rymUtil.QuaternionZXY( out ptcl.rot, rot_z, 0f, 0f );
							ptcl.speed = ptcl.pos;
							ptcl.speed.Normalize();
							rymUtil.RotateZXY( ref ptcl.speed, m_rand.GetFloatSymmetry(rymUtil.PI/6f), m_rand.GetFloatSymmetry(rymUtil.PI/6f), m_rand.GetFloatSymmetry(rymUtil.PI/6f) );
							// scale
							float rs = SCALE_RATE + m_rand.GetFloatSymmetry(SCALE_RAND);
							float r = SCALE_RATE + m_rand.GetFloatSymmetry(SCALE_RAND);
							ptcl.scale_x = rs;
							ptcl.scale_y = r;
							// uv unique
							ptcl.unique = m_rand.GetUIntMax();
							}
						}
					}
					m_emit_frame += 2f;
				}
			}
		}
		simulatePTCL( elapsed_frame );
	}


	/// <summary>
	/// Refreshes every live particle's quad from the emitter transform that GetTRS returns, walking
	/// each block's slots from last to first.
	/// </summary>
	void simulatePTCL( float elapsed_frame )
	{
		Vector3 trans1, scl1, pos, front, right, up;
		Quaternion rot1;
		rymMatrix3x3 mat;

		bool gl_trs = GetTRS( out trans1, out rot1, out scl1, out mat, out front, out right, out up );

		// With zero elapsed time, particles do not age; their quads are only rebuilt from the
		// state already stored.
		bool update = elapsed_frame > 0f;
		Vector2 uv0 = new Vector2(0f, 0f);
		Vector2 uv1 = new Vector2(1f, 1f);
		Vector2 u0, u1;
		u0 = new Vector2();
		u1 = new Vector2();
		Color col1 = new Color( 0.502935f * m_plug.real_color.r, 0.502935f * m_plug.real_color.g, 0.502935f * m_plug.real_color.b, m_plug.real_color.a );
		bool update_color = m_plug.update_color || m_update_color;
		Quaternion fp_rot;
		fp_rot = new Quaternion();
		Vector3 fp_scale = new Vector3( 1f, 1f, 1f );

		Vector2[] uvs = m_uvs; // refs
		Color[] colors = m_colors; // refs

		for ( int ii=0; ii<m_blocks.Length; ii++ )
		{
			var block = m_blocks[ii];
			// A null block means Init has not run yet.
			if ( block == null ) break;
			if ( block.use_count == 0 ) continue;
			// remain counts the live particles not yet visited, so the slot walk can stop early.
			int remain = block.use_count;
			for ( int iii=m_blocks[ii].ptcls.Length-1; iii>=0; iii-- )
			{
			var ptcl = block.ptcls[ iii ];
				if ( ptcl.frame == rymUtil.FLT_MAX ) continue;
				// index
				int idx = block.idx_top + ((iii%PTCL_NUM_PER_BLOCK)<<2);

				float time, ratio;
				if ( update )
				{
					// A particle emitted with lag 3 holds frame -3, so its first step is 3 frames
					// and frame becomes 3; a particle with zero lag holds -0, which passes this
					// test, so it ages by elapsed_frame instead.
					if ( ptcl.frame >= 0f )
					{
						time = elapsed_frame;
						ptcl.frame += time;
					}
					else
					{
						time = -ptcl.frame;
						ptcl.frame = time;
					}
					// end ?
					if ( ptcl.frame > ptcl.life )
					{
						// clear all ( 0 color  )
						ClearVtx( idx );
						// The slot is marked free again, and the counters drop so that emission
						// can reuse it.
						ptcl.frame = rymUtil.FLT_MAX;
						block.use_count--;
						m_active_num--;
						if ( --remain == 0 ) break;
						continue;
					}

					float time1 = ptcl.frame;
					ratio = time1/ptcl.life;
					// update
					{
						// The drift is 0.04 units per frame along speed.
						float fw = SPEED_Y * time;
						ptcl.pos.x += ptcl.speed.x * fw;
						ptcl.pos.y += ptcl.speed.y * fw;
						ptcl.pos.z += ptcl.speed.z * fw;
					}

				}
				else
				{
					float time1 = ptcl.frame;
					ratio = time1/ptcl.life;
				}

				fp_rot = ptcl.rot;
				float sw, hw;
				float ra = ratio;
				ra *= ra;
				// The size factor is 1 - 0.8*ratio², so ratio 0.5 gives 0.8 and the end of life
				// gives 0.2.
				sw = 1f + -0.8f * ra;
				hw = 1f + -0.8f * ra;
				fp_scale.x = ptcl.scale_x * sw;
				fp_scale.y = ptcl.scale_y * hw;
				// uv
				if ( ( ptcl.unique & 0x00010000) == 0 ) // 0
				{
					u0.x = uv1.x;
					u1.x = uv0.x;
				}
				else
				{
					u0.x = uv0.x;
					u1.x = uv1.x;
				}
				// Bit 16 of unique (the test above) and bit 17 (this test) each choose whether
				// that axis of the quad maps 0..1 or reverses to 1..0, which gives four
				// mirrorings; a clear bit gives the reversed range.
				if ( ( ptcl.unique & 0x00020000) == 0 ) // 0
				{
					u0.y = uv1.y;
					u1.y = uv0.y;
				}
				else
				{
					u0.y = uv0.y;
					u1.y = uv1.y;
				}

				// When GetTRS reports a scale, the local offset is scaled per axis before it is
				// rotated.
				if ( gl_trs )
				{
					pos.x = ptcl.pos.x * scl1.x;
					pos.y = ptcl.pos.y * scl1.y;
					pos.z = ptcl.pos.z * scl1.z;
				}
				else
				{
					pos = ptcl.pos;
				}
				mat.GetRotate( out pos, ref pos );
				pos.x += trans1.x;
				pos.y += trans1.y;
				pos.z += trans1.z;

				// The displacement is frame*fv0 + frame*(frame+1)/2*fv1, which sums the per-frame
				// acceleration; at frame 10 that is 10*fv0 + 55*fv1.
				float fv0w = ptcl.frame;
				pos.x += fv0w * ptcl.fv0.x;
				pos.y += fv0w * ptcl.fv0.y;
				pos.z += fv0w * ptcl.fv0.z;
				float fv1w = ptcl.frame;
				float fv1wb = fv1w * 0.5f * (fv1w + 1f);
				pos.x += fv1wb * ptcl.fv1.x;
				pos.y += fv1wb * ptcl.fv1.y;
				pos.z += fv1wb * ptcl.fv1.z;

				// The quad's axes come from the particle's own rotation, replacing the axes that
				// GetTRS returned.
				Rot2VecBB( out front, out up, ref fp_rot );
				// Adding and then removing trans1 leaves pos as the rotated offset plus the launch
				// displacement, relative to trans1.
				pos.x -= trans1.x;
				pos.y -= trans1.y;
				pos.z -= trans1.z;

				float cx = fp_scale.x * scl1.x;
				float cy = fp_scale.y * scl1.y;
				front.x *= cx;
				front.y *= cx;
				front.z *= cx;
				up.x *= cy;
				up.y *= cy;
				up.z *= cy;
				{
				SetVtxPos( idx, ref pos, ref front, ref up );
				SetVtxUV( uvs, idx, ref u0, ref u1 );
				// Colour is written only when the plug or m_update_color asks for it, and in p0
				// col1 does not change with age.
				if ( update_color )
				{
				SetVtxColor( colors, idx, ref col1 );
				}
				}
				// Once the last live particle in the block has been handled, the rest of the block
				// is skipped.
				if ( --remain == 0 ) break;
			}
		}
	}


	/// <summary>
	/// frame is FLT_MAX while the slot is free and otherwise holds the age in frames, which is
	/// negative until the first update.
	/// </summary>
	class Ptcl
	{
		public float frame = rymUtil.FLT_MAX;
		public Vector3 pos;
		public Vector3 init_pos;
		public float life;
		public Vector3 speed;	// front
		public Quaternion rot;
		public float scale_x, scale_y;
		public uint unique;
		public Vector3 fv0;
		public Vector3 fv1;
	}
	/// <summary>
	/// use_count is the number of live particles in the block, and idx_top is the block's first
	/// vertex index.
	/// </summary>
	class Block
	{
		public int use_count = 0;	// 0 or bigger
		public int idx_top;	// const
		public Ptcl[] ptcls = new Ptcl[PTCL_NUM_PER_BLOCK];

		public Block( int idx )
		{
			idx_top = idx;
			for ( int i = 0; i < PTCL_NUM_PER_BLOCK; i++ )
			{
				ptcls[ i ] = new Ptcl();
			}
		}
	}
	/// <summary>
	/// The entries stay null until Init fills them.
	/// </summary>
	Block[] m_blocks = new Block[BLOCK_NUM];

}// class EeL_btl_crumble02_km06_a05p0



class EeL_btl_crumble02_km06_a05p1 : rymFXParticle2Base
{
	const int BLOCK_NUM = 4;
	const int PTCL_NUM_PER_BLOCK = 16;
	const float FIXED_R = 45f;
	const float FLUCT_R = 15f;
	const float SPEED_R = 3f;
	const float SCALE_RATE = 1f;
	const float SCALE_RAND = 0.25f;
	public EeL_btl_crumble02_km06_a05p1() : base(1) {}
public override void Init()
{
	m_max_ptcl_num = 60;
	Vector2 uv1;
	Vector2 uv2, uv3, uv4;
			Vector2 uv;
			uv.x = 0f;
			uv.y = 0f;
	uv1 = uv;
			uv.x = 0f;
			uv.y = 0f;
	uv2 = uv;
			uv.x = 0f;
			uv.y = 0f;
	uv3 = uv;
			uv.x = 0f;
			uv.y = 0f;
	uv4 = uv;
	Vector2[] arr_uvs = new Vector2[BLOCK_NUM] { uv1, uv2, uv3, uv4 };
	InitMesh( 4 * PTCL_NUM_PER_BLOCK, new Color(0.502935f, 0.502935f, 0.491194f, 1f) * m_plug.real_color, arr_uvs);
	for ( int i = 0; i < BLOCK_NUM; i++ )
	{
		m_blocks[ i ] = new Block( i * 4 * PTCL_NUM_PER_BLOCK );
	}
	}



public override void Update(Camera camera, float elapsed_frame)
{
	_simulate( elapsed_frame, m_fx.GetCurFrame(), true );
	m_mesh.vertices = m_verts;
	m_mesh.uv = m_uvs;
	}



	void _simulate(float elapsed_frame, float cur_frame, bool enable_skip)
	{
		float frame = cur_frame - m_plug.start;
		bool enable = m_plug.IsEnable( cur_frame );
		if ( enable && CanEmit() )
		{
			m_emit_frame -= elapsed_frame;
			if ( m_emit_frame <= 0f )
			{
				Vector3 pos = m_plug.transform.position;
				while ( m_emit_frame <= 0f )
				{
					float ratio = frame / m_plug.frame_num;
					int remain = BLOCK_NUM;
					float emit_frame = -m_emit_frame;
					for ( ; remain > 0; remain-- )
					{
						float life = FIXED_R + m_rand.GetFloatSymmetry(FLUCT_R);
						if ( emit_frame <= life )
						{
							Ptcl ptcl = null;
							int find_x = m_find_x;
							int find_y = m_find_y;
							int find_num = BLOCK_NUM * PTCL_NUM_PER_BLOCK;
							while ( find_num > 0 )
							{
								Block block = m_blocks[ find_y ];
								while ( find_x < PTCL_NUM_PER_BLOCK )
								{
									if ( block.ptcls[ find_x ].frame == rymUtil.FLT_MAX )
									{
										ptcl = block.ptcls[ find_x ];
										block.use_count++;
										m_active_num++;
										m_find_x = find_x + 1;
										m_find_y = find_y;
										find_num = 0;
										break;
									}
									find_x++;
									find_num--;
								}
								find_x = 0;
								if ( ++find_y >= BLOCK_NUM ) find_y = 0;
							}
							m_find_x = find_x;
							m_find_y = find_y;

							if ( ptcl != null )
							{
							ptcl.life = life;
							ptcl.frame = -emit_frame;
							// start
							ptcl.init_pos = pos;
							// speed
							float dir_x, dir_y;
							// sqrt of the draw pushes the radii outward, and the 0.1 and 0.75
							// factors flatten the disc into an ellipse.
							rymSinCos.Get( m_rand.GetFloat( rymUtil.PI ), out dir_x, out dir_y );
							float len = rymUtil.FastSqrt( m_rand.GetFloat() );
							ptcl.pos.x = 0.1f * len * dir_x;
							ptcl.pos.y = 0.75f * len * dir_y;
							len *= 0.5f * rymUtil.PI;
							float sin_l, cos_l;
							rymSinCos.Get( len, out sin_l, out cos_l );
							// Folding sr to ±(1 - sr²) keeps its sign and pushes its size toward
							// 1; 0.5 becomes 0.75 and -0.5 becomes -0.75.
							float sr = m_rand.GetFloatSymmetry();
							if ( sr >= 0f )
							{
								sr = 1f - sr * sr;
							}
							else
							{
								sr = -1f + sr * sr;
							}
							ptcl.pos.z = SPEED_R * sr * rymUtil.FastSqrt( cos_l );
							// rot
							float rot_z = 0.5f * rymUtil.PI + m_rand.GetFloatSymmetry( 1.5f * rymUtil.PI );
							rymUtil.QuaternionZXY( out ptcl.rot, rot_z, 0f, 0f );
							ptcl.speed = ptcl.pos;
							ptcl.speed.Normalize();
							rymUtil.RotateZXY( ref ptcl.speed, m_rand.GetFloatSymmetry(rymUtil.PI/6f), m_rand.GetFloatSymmetry(rymUtil.PI/6f), m_rand.GetFloatSymmetry(rymUtil.PI/6f) );
							// scale
							float rr = m_rand.GetFloatSymmetry(SCALE_RAND);
							float rs = SCALE_RATE + rr;
							float r = SCALE_RATE + rr;
							ptcl.scale_x = rs;
							ptcl.scale_y = r;
							// uv unique
							ptcl.unique = m_rand.GetUIntMax();
							}
						}
					}
					m_emit_frame += 2f;
				}
			}
		}
		simulatePTCL( elapsed_frame );
	}


	void simulatePTCL( float elapsed_frame )
	{
		Vector3 trans1, scl1, pos, front, right, up;
		Quaternion rot1;
		rymMatrix3x3 mat;

		bool gl_trs = GetTRS( out trans1, out rot1, out scl1, out mat, out front, out right, out up );

		bool update = elapsed_frame > 0f;
		Vector2 uv0 = new Vector2(0f, 0f);
		Vector2 uv1 = new Vector2(1f, 1f);
		Vector2 u0, u1;
		u0 = new Vector2();
		u1 = new Vector2();
		Color col1;
		col1 = new Color();
		{
			Color color = m_plug.real_color;
			col1.r = 0.502935f * color.r;
			col1.g = 0.502935f * color.g;
			col1.b = 0.491194f * color.b;
		}
		// Because this flag is set on every call, update_color is true and the full colour,
		// including the fading alpha, is written.
		m_update_color = true;
		bool update_color = m_plug.update_color || m_update_color;
		Quaternion fp_rot;
		fp_rot = new Quaternion();
		Vector3 fp_scale = new Vector3( 1f, 1f, 1f );

		Vector2[] uvs = m_uvs; // refs
		Color[] colors = m_colors; // refs

		for ( int ii=0; ii<m_blocks.Length; ii++ )
		{
			var block = m_blocks[ii];
			if ( block == null ) break;
			if ( block.use_count == 0 ) continue;
			int remain = block.use_count;
			for ( int iii=m_blocks[ii].ptcls.Length-1; iii>=0; iii-- )
			{
			var ptcl = block.ptcls[ iii ];
				if ( ptcl.frame == rymUtil.FLT_MAX ) continue;
				// index
				int idx = block.idx_top + ((iii%PTCL_NUM_PER_BLOCK)<<2);

				float time, ratio;
				if ( update )
				{
					if ( ptcl.frame >= 0f )
					{
						time = elapsed_frame;
						ptcl.frame += time;
					}
					else
					{
						time = -ptcl.frame;
						ptcl.frame = time;
					}
					// end ?
					if ( ptcl.frame > ptcl.life )
					{
						// clear all ( 0 color  )
						ClearVtx( idx );
						ptcl.frame = rymUtil.FLT_MAX;
						block.use_count--;
						m_active_num--;
						if ( --remain == 0 ) break;
						continue;
					}

					float time1 = ptcl.frame;
					ratio = time1/ptcl.life;
					// update
					{
						float spd;
						float w = ratio;
						// w = ratio*(2 - ratio) eases out, so speed is 0.04*(1 - w); ratio 0.5
						// gives w 0.75 and speed 0.01, and at the end the speed is 0.
						w = -w*(w-2f);
						spd = 0.04f + -0.04f * w;
						float fw = spd * time;
						ptcl.pos.x += ptcl.speed.x * fw;
						ptcl.pos.y += ptcl.speed.y * fw;
						ptcl.pos.z += ptcl.speed.z * fw;
					}

				}
				else
				{
					float time1 = ptcl.frame;
					ratio = time1/ptcl.life;
				}

				fp_rot = ptcl.rot;
				float sw, hw;
				float ra = ratio;
				// Over the first 10% of life the size falls from 1 to 0.5, then it grows back to
				// 1; ratio 0.55 gives ra 0.5 and a size of 0.75.
				if ( ra < 0.1f )
				{
					ra *= 10f;
					sw = 1f + -0.5f * ra;
					hw = 1f + -0.5f * ra;
				}
				else
				{
					ra = (ra-0.1f) * 1.111111f;
					sw = 0.5f + 0.5f * ra;
					hw = 0.5f + 0.5f * ra;
				}
				fp_scale.x = ptcl.scale_x * sw;
				fp_scale.y = ptcl.scale_y * hw;
				// color
				float a;
				float ra2 = ratio;
				// Alpha ramps from 0 to 1 over the first 20% of life, then falls to 0; ratio 0.6
				// gives 0.5.
				if ( ra2 < 0.2f )
				{
					ra2 *= 5f;
					a = ra2;
				}
				else
				{
					ra2 = (ra2-0.2f) * 1.25f;
					a = 1f - ra2;
				}
				col1.a = m_plug.real_color.a * a;
				// uv
				if ( ( ptcl.unique & 0x00010000) == 0 ) // 0
				{
					u0.x = uv1.x;
					u1.x = uv0.x;
				}
				else
				{
					u0.x = uv0.x;
					u1.x = uv1.x;
				}
				if ( ( ptcl.unique & 0x00020000) == 0 ) // 0
				{
					u0.y = uv1.y;
					u1.y = uv0.y;
				}
				else
				{
					u0.y = uv0.y;
					u1.y = uv1.y;
				}

				if ( gl_trs )
				{
					pos.x = ptcl.pos.x * scl1.x;
					pos.y = ptcl.pos.y * scl1.y;
					pos.z = ptcl.pos.z * scl1.z;
				}
				else
				{
					pos = ptcl.pos;
				}
				mat.GetRotate( out pos, ref pos );
				pos.x += trans1.x;
				pos.y += trans1.y;
				pos.z += trans1.z;

				// Unlike p0, no launch or gravity displacement is added here, so only the drifting
				// offset moves the particle.
				Rot2VecBB( out front, out up, ref fp_rot );
				pos.x -= trans1.x;
				pos.y -= trans1.y;
				pos.z -= trans1.z;

				float cx = fp_scale.x * scl1.x;
				float cy = fp_scale.y * scl1.y;
				front.x *= cx;
				front.y *= cx;
				front.z *= cx;
				up.x *= cy;
				up.y *= cy;
				up.z *= cy;
				{
				SetVtxPos( idx, ref pos, ref front, ref up );
				SetVtxUV( uvs, idx, ref u0, ref u1 );
				if ( update_color )
				{
				SetVtxColor( colors, idx, ref col1 );
				}
				else
				{
				SetVtxAlpha( colors, idx, ref col1 );
				}
				}
				if ( --remain == 0 ) break;
			}
		}
	}


	class Ptcl
	{
		public float frame = rymUtil.FLT_MAX;
		public Vector3 pos;
		public Vector3 init_pos;
		public float life;
		public Vector3 speed;	// front
		public Quaternion rot;
		public float scale_x, scale_y;
		public uint unique;
	}
	class Block
	{
		public int use_count = 0;	// 0 or bigger
		public int idx_top;	// const
		public Ptcl[] ptcls = new Ptcl[PTCL_NUM_PER_BLOCK];

		public Block( int idx )
		{
			idx_top = idx;
			for ( int i = 0; i < PTCL_NUM_PER_BLOCK; i++ )
			{
				ptcls[ i ] = new Ptcl();
			}
		}
	}
	Block[] m_blocks = new Block[BLOCK_NUM];

}// class EeL_btl_crumble02_km06_a05p1



}// namespace eel
