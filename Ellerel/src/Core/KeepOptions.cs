namespace Ellerel.Core;

/// <summary> Additional constraints for keeping the block element from splitting onto different pages. </summary>
/// <param name="Together">
/// If true, the block element is not allowed to break to the next page (keeping all of the content together). 
/// False by default.
/// </param>
/// <param name="WithNext">
/// If true, the block element will always make sure that it fits on the page
/// with the next element in the flow, otherwise; the block will try to keep the flow-on effect in mind where elements
/// after this block might be shifted to the next page. False by default.
/// </param>
public sealed record KeepOptions(
    bool Together = false,
    bool WithNext = false
);
