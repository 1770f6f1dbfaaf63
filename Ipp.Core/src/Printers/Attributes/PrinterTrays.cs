using System;

namespace Ipp.Core.Printers.Attributes {
    /// <summary>
    /// Both tray strings are key=value pairs, each closed by a semicolon, the last one included.
    /// The output tray has no feed keys and uses remaining where the input tray uses level.
    /// </summary>
    public class PrinterTrays {
        //type of tray / feed index / cross feed index / capacity / level / status / name / stakingOrder / pagedelivery
        public readonly String InputTrayDefault = "type=other;mediafeed=33020;mediaxfeed=48260;maxcapacity=100;level=-3;status=5;name=auto;";
        public readonly String OutputTraydefault = "type=removableBin;maxcapacity=500;remaining=-3;status=5;name=auto;stackingorder=firstToLast;pagedelivery=faceDown;";
    }
}
