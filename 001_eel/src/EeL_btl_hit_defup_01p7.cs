/*
 * Renders part of a hit effect as camera-facing quads drawn from a pool of sixteen particle slots
 * in one block. Each Update first runs Ptcl_Emit, which uses the elapsed frame time to launch a
 * particle every 8 frames. It then runs Ptcl_Update, which ages each live slot, retires it after
 * 15 frames and rewrites its quad. In that update, size and colour both follow the particle's age.
 * A slot is free while its frame equals MaxFloat, and use_count and m_active_num count live slots.
 */
using UnityEngine;
using rhyme;

/// <summary>
/// エフェクトパーティクル
/// </summary>
namespace eel
{
    class EeL_btl_hit_defup_01p7 : rymFXParticle2Base
    {
        #region PtclClass
        /// <summary>
        /// Per-slot state: frame is the age in frames, and two bits of unique choose the UV
        /// mirroring.
        /// </summary>
        class Ptcl
        {
	        public Vector3	pos;
	        public Vector3	init_pos;
	        public uint	    unique;
	        /// <summary>
	        /// float.MaxValue, equal to MaxFloat, marks a free slot.
	        /// </summary>
	        public float	frame = float.MaxValue;
        }
        #endregion

        #region BlockClass
        /// <summary>
        /// A group of BLOCK_NUM slots whose quads use consecutive vertices from idx_top, four per
        /// slot.
        /// </summary>
        class Block
        {
	        /// <summary>
	        /// Live slots in this block; Ptcl_Update skips the block at zero and stops scanning
	        /// after visiting this many.
	        /// </summary>
	        public int		    use_count;
	        public int		    idx_top;
	        public Ptcl[]	    ptcls = new Ptcl[BLOCK_NUM];

            public Block(int idx)
            {
	            idx_top = idx;
	            for(int j=0; j<BLOCK_NUM; j++){
		            ptcls[j] = new Ptcl();
	            }
            }
        }

        #endregion

        #region Var
        /// <summary>
        /// BLOCK_NUM_X × BLOCK_NUM_Y is one block, null until Init.
        /// </summary>
        Block[]	m_blocks = new Block[BLOCK_NUM_X * BLOCK_NUM_Y];
        #endregion

        #region Function
        public EeL_btl_hit_defup_01p7() : base(7)
	    {
	    }

        override public void Init()
        {
	        // サイズ指定
	        m_max_ptcl_num = MAX_PTCL;

	        // メッシュ作成
	        Vector2[] uv = new Vector2[4];
	        // The mesh is sized for 16 × 1 × 1 = 16 slots and tinted with real_color.
	        InitMesh(BLOCK_NUM * BLOCK_NUM_X * BLOCK_NUM_Y, new Color(1.0f,1.0f,1.0f,1.0f)*m_plug.real_color, uv);

	        // ブロック初期化
	        for(int i=0; i<(BLOCK_NUM_X * BLOCK_NUM_Y); i++){
		        // Block i starts at vertex i × BLOCK_NUM, so the single block starts at 0.
		        m_blocks[i] = new Block(i*BLOCK_NUM);
	        }
        }

        override public void Update(Camera camera, float elapsed_frame)
        {
	        Ptcl_Emit(elapsed_frame, m_fx.GetCurFrame(), true);
	        m_mesh.vertices = m_verts;
            m_mesh.uv = m_uvs;
        }
        void Ptcl_Emit(float elapsed_frame, float cur_frame, bool enable_skip)
        {
	        float lcl_frame = cur_frame - m_plug.start;
	        bool enable = m_plug.IsEnable(cur_frame);
	
	        if( enable && CanEmit() ){

		        // m_emit_frame counts down to the next launch; the while loop handles each launch
		        // one update covers.
		        m_emit_frame -= elapsed_frame;
		        if( m_emit_frame <= 0 ){
			        Vector3 init_pos = m_plug.transform.position;

			        while( m_emit_frame <= 0 ){

				        float	frame = lcl_frame;
				        float	t =  frame/m_plug.frame_num;
				
				        // life is how overdue the launch is; with m_emit_frame at -3 the particle
				        // starts 3 frames old.
				        float life = -m_emit_frame;
				        // A launch overdue by more than the 15-frame lifetime would already be
				        // dead, so it is skipped and only the interval is added.
				        if( life > (float)15 ){
					        m_emit_frame += 8.0f;
					        continue;
				        }

				        Ptcl ptcl = null;
				        int	x = m_find_x;
				        int	y = m_find_y;
				        // Looks for a free slot from the stored cursor; taking one raises both the
				        // block's and the object's live counts.
				        for(int j=16;j>0;j--){
					        Block block = m_blocks[y];
					        bool next = true;
					        for(;x<16;x++){
						        if( block.ptcls[x].frame == MaxFloat ){
							        ptcl = block.ptcls[x];
							        block.use_count++;
							        m_active_num++;
							        m_find_x = x + 1;
							        m_find_y = y;
							        next = false;
							        break;
						        }
					        }
					        x = 0;
					        if( ++y >= 1 ){
						        y = 0;
					        }
					        if( next == false ){
						        break;
					        }
				        }
				        // x was reset to 0 and y wrapped to 0 just above, so the next search
				        // starts at slot 0.
				        m_find_x = x;
				        m_find_y = y;

				        // When every slot is busy the launch is dropped, but the countdown still
				        // advances.
				        if( ptcl != null ){
					        // A negative frame marks a new particle; Ptcl_Update turns it into its
					        // magnitude, so the overdue time becomes its starting age.
					        ptcl.frame = -life;
					        ptcl.init_pos = init_pos;
					        ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
					        // Bits 16 and 17 choose U and V mirroring when drawing.
					        ptcl.unique = m_rand.GetUIntMax();
				        }

				        // Launches are 8 frames apart while each particle lives 15 frames, so
				        // consecutive particles overlap.
				        m_emit_frame += 8.0f;
			        }
		        }
	        }
	
	        // This runs even when emission is off, so live particles still age and expire.
	        Ptcl_Update(elapsed_frame);
        }

        void Ptcl_Update(float elapsed_frame)
        {
	        bool even_flame = false;
	        Vector3 t_diff;
            Vector3 t_scale;
            Vector3 n_scale;
            Vector3 trs_pos, trs_normal;
            Quaternion r;
            rymMatrix3x3 rot;
	        // GetTRS supplies the rotation and scale; its result decides whether n_scale also
	        // scales the position.
	        bool enable_TRS = GetTRS(out t_diff, out r, out n_scale, out rot, out t_scale, out trs_pos, out trs_normal);

	        {
		        // Particles age and expire only when time has advanced; otherwise they are redrawn
		        // at their current age.
		        if( elapsed_frame > 0.0f ){
			        even_flame = true;
		        }
	        }
	
	        Vector2 uv0 = new Vector2(0, 0);
	        Vector2 uv1 = new Vector2(1, 1);
	        Vector2 ut,vt;
	        Color colori = m_plug.real_color;
	        Color color;
            color = new Color();

	        m_update_color = true;
	        color.a = colori.a;

	        Vector3 v1, v2;
            // v1 and v2 are the quad's edge directions taken from the camera rotation, so quads
            // face the camera.
            Quaternion rt = rymFXObject._cam_rot * new Quaternion(0, 0, 0, 1);
            Rot2Vec(out v1, out v2, ref rt);
	        Vector3 scale = new Vector3(1.0f, 1.0f, 1.0f);
	        Vector2[]	pUV = m_uvs;
	        Color[]	pColor = m_colors;
	        for(int i=0; i<(BLOCK_NUM_X * BLOCK_NUM_Y); i++){
		        if( m_blocks[i] == null ) break;
		        if( m_blocks[i].use_count > 0 ){
			        int active_num = m_blocks[i].use_count;
			        for(int j=15; j>=0; j--){
				        Ptcl ptcl = m_blocks[i].ptcls[j];
				        if( ptcl.frame == MaxFloat ) continue;
				        // Each slot owns four vertices, hence j × 4.
				        int vtx_idx = m_blocks[i].idx_top + (j<<2);
				        {
					        float elapsed_t, t, lcl_frame;
					        if( even_flame ){
						        if( ptcl.frame >= 0 ){
							        elapsed_t = elapsed_frame;
							        ptcl.frame += elapsed_t;
						        }else{
							        elapsed_t = -ptcl.frame;
							        ptcl.frame = elapsed_t;
						        }

						        // After 15 frames the quad is cleared, the slot is freed and both
						        // live counts drop.
						        if( ptcl.frame > (float)15 ){
							        ClearVtx(vtx_idx);
							        ptcl.frame = MaxFloat;
							        m_blocks[i].use_count--;
							        m_active_num--;
							        if( --active_num == 0 ){
								        break;
							        }
							        continue;
						        }

						        lcl_frame = ptcl.frame;
						        // 0.0666666 is about 1/15, so t runs from 0 to 1 over the
						        // lifetime.
						        t = lcl_frame*0.0666666f;
					        }else{
						        lcl_frame = (float)ptcl.frame;
						        t = lcl_frame*(1.0f/15.0f);
					        }
					        Vector3 lcl_v1 = v1;
					        Vector3 lcl_v2 = v2;
					        float scale_x;
					        float scale_y;
					        float scale_t = t;
					        // The size falls from 2.5 to 1.25 over the first half of the life and
					        // then holds. For example, t = 0.25 gives 1.0 − 0.25 = 0.75, times 2.5
					        // = 1.875.
					        if( scale_t < 0.5f ){
						        scale_t *= 2.0f;;
						        scale_x = 1.0f + -0.5f*scale_t;
						        scale_y = 1.0f + -0.5f*scale_t;
					        }else{
						        scale_t = (scale_t - 0.5f)/0.5f;
						        scale_x = 0.5f;
						        scale_y = 0.5f;
					        }
					        scale.x = 2.5f*scale_x;
					        scale.y = 2.5f*scale_y;
					        float tr, tg, tb;
					        float color_t = t;
					        // The colour goes from black to white by t = 0.5, then green falls to
					        // 0.502935 and blue to 0 by 0.75, then red and green fade out. For
					        // example, t = 0.625 gives g ≈ 0.751 and b = 0.5. The result is scaled
					        // by real_color, and its alpha is kept.
					        if( color_t < 0.5f ){
						        color_t *= 2.0f;
						        tr = color_t;
						        tg = color_t;
						        tb = color_t;
					        }else if( color_t < 0.75f ){
						        color_t = (color_t - 0.5f)/0.25f;
						        tr = 1.0f;
						        tg = 1.0f + -0.497065f*color_t;
						        tb = 1.0f - 1*color_t;
					        }else{
						        color_t = (color_t - 0.75f)/0.25f;
						        tr = 1.0f - 1*color_t;
						        tg = 0.502935f + -0.502935f*color_t;
						        tb = 0.0f;
					        }
					        color.r = colori.r*tr;
					        color.g = colori.g*tg;
					        color.b = colori.b*tb;
					        // A set bit 16 swaps the U coordinates; bit 17 does the same for V.
					        if( (ptcl.unique&0x01<<16) == 0 ){
						        ut.x = uv1.x;
						        vt.x = uv0.x;
					        }else{
						        ut.x = uv0.x;
						        vt.x = uv1.x;
					        }
					        if( (ptcl.unique&0x01<<17) == 0 ){
						        ut.y = uv1.y;
						        vt.y = uv0.y;
					        }else{
						        ut.y = uv0.y;
						        vt.y = uv1.y;
					        }

					        Vector3 pos;
					        // ptcl.pos is zeroed at launch, scaled by n_scale only when GetTRS
					        // reports a transform, then rotated.
					        Vector3 init_pos = ptcl.pos;
					        if( enable_TRS != false ){
						        pos.x = init_pos.x*n_scale.x;
						        pos.y = init_pos.y*n_scale.y;
						        pos.z = init_pos.z*n_scale.z;
					        }else{
						        pos = init_pos;
					        }
					        rot.GetRotate(out pos, ref pos);
					        pos.x += t_diff.x;
					        pos.y += t_diff.y;
					        pos.z += t_diff.z;
					        pos.x -= t_diff.x;
					        pos.y -= t_diff.y;
					        pos.z -= t_diff.z;
					        // The edge vectors are scaled by the particle size times the transform
					        // scale.
					        float scale_x2 = scale.x*n_scale.x;
					        float scale_y2 = scale.y*n_scale.y;
					        lcl_v1.x = lcl_v1.x*scale_x2;
					        lcl_v1.y = lcl_v1.y*scale_x2;
					        lcl_v1.z = lcl_v1.z*scale_x2;
					        lcl_v2.x = lcl_v2.x*scale_y2;
					        lcl_v2.y = lcl_v2.y*scale_y2;
					        lcl_v2.z = lcl_v2.z*scale_y2;
					        SetVtxPos(vtx_idx, ref pos, ref lcl_v1, ref lcl_v2);
					        rymFXParticle2Base.SetVtxUV(pUV, vtx_idx, ref ut, ref vt);
					        rymFXParticle2Base.SetVtxColor(pColor, vtx_idx, ref color);

					        // Stops once every live slot in the block has been drawn.
					        if( --active_num == 0 ){
						        break;
					        }
				        }
			        }
		        }
	        }
        }
        #endregion

        #region Const
        /// <summary>
        /// Assigned to m_max_ptcl_num in Init, apart from the 16 pool slots.
        /// </summary>
        static readonly uint   MAX_PTCL = 1;

        static readonly int   BLOCK_NUM = 16;
        static readonly int   BLOCK_NUM_X = 1;
        static readonly int   BLOCK_NUM_Y = 1;

        static readonly float MaxFloat = float.MaxValue;

        #endregion

    }
}
