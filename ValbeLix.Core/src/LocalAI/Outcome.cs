/*
 * Declares four plain enums; each case's underlying integer follows declaration order from zero,
 * so reordering cases changes their numeric values.
 */
namespace ValbeLix.Core.LocalAI;

public enum AIProcessingMode { Cloud, PrivateOffline }
public enum BYOKProvider { ChatGPTPlan, Anthropic, OpenAI, Gemini, Grok, OpenRouter, Custom }
public enum LocalModelStateKind { NotDownloaded, Downloading, Downloaded, Failed }
public enum LocalTranscriptionModel { ParakeetV3, WhisperSmall, Cloud }
