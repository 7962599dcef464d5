namespace XNA.Controls
{
}
