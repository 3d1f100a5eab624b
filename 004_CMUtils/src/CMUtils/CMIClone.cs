/*
 * Declares a generic contract for types that return a copy of themselves.
 */
namespace CMUtils {
    public interface CMIClone<T> {
	    T Clone( );
	    }
	}
