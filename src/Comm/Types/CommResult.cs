/*
 * Outcome codes returned by device operations: Success, or a specific failure.
 */
namespace WellaRio.Comm.Types
{
	public enum CommResult
	{
		Success = 0,
		FailedOpen,
		NotResponse,
		InvalidResponse,
		FailedSend,
		FailedExecute,
		InvalidConfigureData,
		FailedSendFirm,
		FailedUpdateFirm,
		
		Error,
	};
}
