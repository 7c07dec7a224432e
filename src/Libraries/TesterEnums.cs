/*
 * Enumerations for strategy-tester settings (execution delay, tick model, optimisation mode and
 * optimisation criterion), each member given an explicit integer so its stored or sent number
 * stays the same if members are reordered.
 */
namespace DOTNET_projecty_api_2.Libraries
{
    public enum ENUM_ExecutionDelay
    {
        Zero_latency_ideal_execution = 0,
        /// <summary>
        /// Random_Delay is the only negative member; every other delay member's value matches the
        /// number in its name, so ms_50 has the value 50.
        /// </summary>
        Random_Delay = -1,
        ms_1 = 1,
        ms_2 = 2,
        ms_5 = 5,
        ms_10 = 10,
        ms_20 = 20,
        ms_50 = 50,
        ms_100 = 100,
        ms_500 = 500,
        ms_1000 = 1000
    }

    public enum ENUM_Model
    {
        Every_tick = 0,
        OHLC_1_minute = 1,
        Open_prices_only = 2,
        Math_calculations = 3,
        Every_tick_based_on_real_ticks = 4
    }

    public enum ENUM_OptimisationMode
    {
        Disabled = 0,
        Slow_complete_algorithm = 1,
        Fast_genetic_based_algorithm = 2,
        All_symbols_selected_in_Market_Watch = 3
    }

    public enum ENUM_OptimisationCriteria
    {
        Balance_max = 0,
        Profit_Factor_max = 1,
        Expected_Payoff_max = 2,
        Drawdown_min = 3,
        Recovery_Factor_max = 4,
        Sharpe_Ratio_max = 5,
        Custom_max = 6,
        Complex_Criterion_max = 7
    }
}
