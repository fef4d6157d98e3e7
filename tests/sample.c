// Test data: two functions, built into sample.dll with its PDB by tests/run.sh.
int square(int x) {
  return x * x;
}

int sum_squares(int n) {
  int s = 0;
  for (int i = 1; i <= n; i++)
    s += square(i);
  return s;
}
