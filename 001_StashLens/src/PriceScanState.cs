/*
 * Lists the stages a price scan can be in, idle to finished.
 */
using System.Runtime.CompilerServices;
using StashLens.Models;
using StashLens.Recognition;

namespace StashLens;

internal enum PriceScanState { Idle, Scanning, Waiting, Succeeded, Failed }
