/*
 * Value bands for a recognized item, including Unavailable and Neutral besides the graded levels.
 */
namespace StashLens.Recognition;

public enum ItemValueBand
{
  Unavailable,
  Low,
  Medium,
  High,
  VeryHigh,
  Neutral
}
