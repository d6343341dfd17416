/*
 * The owner that the controller's driver hands in to the extension UI; the caller implements it.
 */
namespace SOLNOTEC.BaseClass {
	public interface ICPLLCOwner {
	}
}
