using System.Runtime.CompilerServices;

// Тесты (tests/Terminal.Tests) проверяют логику экранов напрямую
[assembly: InternalsVisibleTo("Terminal.Tests")]
