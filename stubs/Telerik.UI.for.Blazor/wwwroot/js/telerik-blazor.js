// A small replacement of Telerik UI for Blazor, which NuGet does not serve here:
// its components render plain HTML on the server and need no script of their own.
