/*
 * One grid order; State is the exchange's word: live, partially_filled, filled or canceled.
 */
namespace OkxGridTrader;

public sealed record GridOrder(int Level, string Side, decimal Price, decimal Size, string OrderId, string State)
{
    // A method, so the orders grid makes no column of it.
    public bool IsActive() => State is "live" or "partially_filled";
}
