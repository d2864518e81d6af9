/*
 * Grid settings record, in the order the window's ReadSettings parses them.
 */
namespace OkxGridTrader;

public sealed record GridSettings(string Instrument, decimal LowerPrice, decimal UpperPrice, int GridCount, decimal Size, string MarginMode, int Leverage, bool Geometric, bool Simulated);
