/*
 * Declares an exception type that adds only a message constructor to Exception, so callers can
 * catch it separately.
 */
using System;

namespace AlreDor.CMGraphics
{

    // --------------------------------------------------------------------------------------
    // 
    // MARK: - class OpenGLException
    //
    // --------------------------------------------------------------------------------------

    public class OpenGLException : Exception
    {
        /// <summary>
        /// The message goes straight to the base class; no inner exception can be attached.
        /// </summary>
        public OpenGLException(string msg) : base(msg)
        {
        }
    }

}
