#!/usr/bin/env bash
# Stand-in set-up: starts Debian's MariaDB on 127.0.0.1 as the central MySQL 8 server, taught MySQL's utf8mb4_0900_ai_ci collation name.
# Usage: stubs/mariadb/start.sh [data-dir]   (default /tmp/zalsaren-mariadb); waits until the server answers.
set -euo pipefail
dir="${1:-/tmp/zalsaren-mariadb}"
mkdir -p "$dir"
# MySQL 8's default collation, which the code names, as an identity tailoring of UCA (case- and accent-insensitive).
rm -rf "$dir/charsets" && cp -r /usr/share/mysql/charsets "$dir/charsets"
sed -i 's/<charsets max-id="[0-9]*">/<charsets max-id="2047">/' "$dir/charsets/Index.xml"
sed -i 's#</charsets>#<charset name="utf8mb4"><family>Unicode</family><collation name="utf8mb4_0900_ai_ci" id="2000"><rules><reset>a</reset><i>a</i></rules></collation></charset>\n</charsets>#' "$dir/charsets/Index.xml"
if [ ! -d "$dir/data/mysql" ]; then
  mariadb-install-db --user=root --datadir="$dir/data" --auth-root-authentication-method=normal >/dev/null
fi
(mariadbd --user=root --datadir="$dir/data" --socket="$dir/mysqld.sock" --pid-file="$dir/mysqld.pid" \
  --bind-address=127.0.0.1 --port=3306 --character-sets-dir="$dir/charsets" \
  --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci --skip-name-resolve \
  >"$dir/mysqld.log" 2>&1 &)
for _ in $(seq 1 60); do
  if mariadb --protocol=socket --socket="$dir/mysqld.sock" -uroot -e 'SELECT 1' >/dev/null 2>&1; then break; fi
  sleep 1
done
mariadb --protocol=socket --socket="$dir/mysqld.sock" -uroot --default-character-set=utf8mb4 -e \
  "CREATE USER IF NOT EXISTS 'zalsaren'@'127.0.0.1' IDENTIFIED BY 'zalsaren'; GRANT ALL ON *.* TO 'zalsaren'@'127.0.0.1' WITH GRANT OPTION; FLUSH PRIVILEGES;"
mariadb -h127.0.0.1 -uzalsaren -pzalsaren --default-character-set=utf8mb4 -e "SELECT 'utf8mb4_0900_ai_ci' AS ok FROM information_schema.COLLATIONS WHERE COLLATION_NAME='utf8mb4_0900_ai_ci'"
