// Plain stand-in for the game's VTML tag converter: turns a tag into a rich text component.
using System;
using System.Collections.Generic;

namespace Vintagestory.API.Client
{
    public delegate RichTextComponentBase Tag2RichTextDelegate(ICoreClientAPI capi, VtmlTagToken token, Stack<CairoFont> fontStack, Action<LinkTextComponent> didClickLink);
}
