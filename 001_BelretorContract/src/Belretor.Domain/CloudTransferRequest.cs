/*
 * Request body carrying an explicit confirmation flag for a cloud transfer.
 */
namespace Belretor.Domain;

public sealed record CloudTransferRequest(bool ConfirmTransfer);
