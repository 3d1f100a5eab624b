using System;

namespace AlreDor.CMGraphics
{
    public class CMGraphicsScreenBuffers
    {
        // A-Buffer textures
        public uint ABufferTexture { get; set; } = 0;
        /// <summary>
        /// Always nine slots when constructed; a replacement array of another length is accepted by
        /// the setter.
        /// </summary>
        public uint[] ABufferTextures { get; set; } = new uint[9];

        // A-Buffer framebuffer & depth render buffer
        public uint ABufferFramebuffer { get; set; } = 0;
        /// <summary>
        /// Zero in any handle property means nothing has been assigned to it yet.
        /// </summary>
        public uint ABufferDepthRenderbuffer { get; set; } = 0;

        // A-Buffer textures for depth calculation
        public uint ABufferMinDepthTextureOne { get; set; } = 0;
        public uint ABufferMinDepthTextureTwo { get; set; } = 0;

        // A-Buffer depth calculation texture framebuffers
        public uint ABufferMinDepthFBOOne { get; set; } = 0;
        public uint ABufferMinDepthFBOTwo { get; set; } = 0;

        // A-Buffer depth framebuffer
        public uint ABufferDepthFramebuffer { get; set; } = 0;

        // Forward rendering texture
        public uint IntermediateBuffer { get; set; } = 0;
        // Forward rendering framebuffer
        public uint IntermediateFramebuffer { get; set; } = 0;
        // Forward rendering depth buffer
        public uint IntermediateRenderbuffer { get; set; } = 0;

        // Output image render texture
        public uint OutputBuffer { get; set; } = 0;
        // Output image framebuffer
        public uint OutputFramebuffer { get; set; } = 0;
        // Output image renderbuffer
        public uint OutputRenderbuffer { get; set; } = 0;

        // Background texture
        public uint BackgroundTexture { get; set; } = 0;
        // Background framebuffer
        public uint BackgroundFramebuffer { get; set; } = 0;

        /// <summary>
        /// These flags are plain state; nothing in this class checks or updates them.
        /// </summary>
        public bool IsReady { get; set; }
        public bool IsPreview { get; set; }
        public bool TransparentBackground { get; set; }

        /// <summary>
        /// Width and Height are unsigned, so a negative size cannot be stored here.
        /// </summary>
        public uint Width { get; set; }
        public uint Height { get; set; }

        /// <summary>
        /// IsReady starts false, so a new instance is never marked ready until a caller sets it.
        /// </summary>
        public CMGraphicsScreenBuffers()
        {
            IsReady = false;
        }
    }
}
