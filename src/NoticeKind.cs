/*
 * Declares four notice levels: quiet, info, success and failure.
 */
namespace LumaCast;

public enum NoticeKind { Quiet, Info, Success, Failure }
