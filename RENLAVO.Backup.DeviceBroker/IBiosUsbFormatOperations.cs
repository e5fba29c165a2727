/*
 * Declares the check, shrink, format and verify steps for preparing a drive partition.
 */
namespace RENLAVO.Backup.DeviceBroker;
internal interface IBiosUsbFormatOperations
{
	void CheckOriginal();
	void CheckUnused();
	void StageForShrink();
	void ShrinkPartition();
	void CheckResizedPartition();
	void Format(bool resized);
	bool Verify();
}
