/*
 * Declares the contract for fetching update data for a product setting.
 */
using System;
using SOLVOFENUpdaterUtilities;

namespace ValneRa.Server
{
    interface IUpdateServer
    {
        UpdateData GetUpdates(ProductSettingViewModel psvm, Version os, Version dotNet);
    }
}
