/*
 * Declares three timeout callback delegates: with no argument, with one object, or with a
 * TimeoutHandle.
 */
namespace Alsano.CommonUtils.Misc;

public delegate void OnTimeoutDlgtNoParams();
public delegate void OnTimeoutDlgtWithParams(object dlgtParam);
public delegate void OnTimeoutInvokerDlgt(TimeoutHandle timeoutHandle);
