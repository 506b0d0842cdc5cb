#!/usr/bin/env bash
# Installs (where missing) and starts PostgreSQL and RabbitMQ on loopback, makes the database user,
# database and RabbitMQ user that the settings below name, and prints the env vars the programs read
# (028 BootstrapEnvironmentMapper: DB_BOOTSTRAP_*, RabbitMqCredentialsHelper: RABBITMQ_*).
# Use: eval "$(bash scripts/services.sh)"   -- all progress goes to stderr, the exports to stdout.
set -euo pipefail
DB_NAME="${DORVILIA_DB_NAME:-dorvilia}"
DB_USER="${DORVILIA_DB_USER:-dorvilia}"
DB_PASS="${DORVILIA_DB_PASS:-dorvilia}"
MQ_USER="${DORVILIA_MQ_USER:-dorvilia}"
MQ_PASS="${DORVILIA_MQ_PASS:-dorvilia}"
log() { echo "services: $*" >&2; }
SUDO=""; [ "$(id -u)" = 0 ] || SUDO="sudo"
as_postgres() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else sudo -u postgres "$@"; fi; }

missing=()
command -v pg_ctlcluster >/dev/null 2>&1 || missing+=(postgresql)
command -v rabbitmq-server >/dev/null 2>&1 || [ -x /usr/sbin/rabbitmq-server ] || missing+=(rabbitmq-server)
command -v openssl >/dev/null 2>&1 || missing+=(openssl)
if [ ${#missing[@]} -gt 0 ]; then
  log "installing ${missing[*]}"
  $SUDO apt-get update -qq >&2
  DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y -qq "${missing[@]}" >&2
fi

# PostgreSQL: the Debian cluster, listening on loopback only.
PGVER=$(ls /etc/postgresql | sort -n | tail -1)
if ! pg_lsclusters -h | awk '{print $4}' | grep -q online; then
  $SUDO sed -i "s/^#\?listen_addresses.*/listen_addresses = 'localhost'/" "/etc/postgresql/$PGVER/main/postgresql.conf"
  log "starting PostgreSQL $PGVER"
  $SUDO pg_ctlcluster "$PGVER" main start >&2
fi
for i in $(seq 1 30); do as_postgres psql -qtAc 'select 1' >/dev/null 2>&1 && break; sleep 1; done
as_postgres psql -v ON_ERROR_STOP=1 -qtA >&2 <<SQL
DO \$\$ BEGIN
  IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = '$DB_USER') THEN
    CREATE ROLE "$DB_USER" LOGIN SUPERUSER PASSWORD '$DB_PASS';
  END IF;
END \$\$;
SQL
if ! as_postgres psql -qtAc "select 1 from pg_database where datname='$DB_NAME'" | grep -q 1; then
  as_postgres createdb -O "$DB_USER" "$DB_NAME" >&2
fi

# RabbitMQ on loopback, plain AMQP on 5672.
if ! rabbitmqctl -q status >/dev/null 2>&1; then
  log "starting RabbitMQ"

  $SUDO env RABBITMQ_NODE_IP_ADDRESS=127.0.0.1 ERL_EPMD_ADDRESS=127.0.0.1 RABBITMQ_SERVER_ADDITIONAL_ERL_ARGS="-kernel inet_dist_use_interface {127,0,0,1}" rabbitmq-server -detached >&2 2>&1 || true
fi
for i in $(seq 1 60); do rabbitmqctl -q await_startup >/dev/null 2>&1 && break; sleep 1; done
if ! rabbitmqctl -q list_users | awk '{print $1}' | grep -qx "$MQ_USER"; then
  rabbitmqctl -q add_user "$MQ_USER" "$MQ_PASS" >&2
  rabbitmqctl -q set_user_tags "$MQ_USER" administrator >&2
fi
rabbitmqctl -q set_permissions -p / "$MQ_USER" ".*" ".*" ".*" >&2

# The bootstrap password is read encrypted (028 EncryptionHelper: AES-256-CBC behind "!=!enc1!=!").
key_hex=$(printf '%s' 'REPLACE_WITH_32_BYTE_KEY_VALUE!!' | od -An -tx1 | tr -d ' \n')
iv_hex=$(printf '%s' 'REPLACE_IV_16B!!' | od -An -tx1 | tr -d ' \n')
enc_pass='!=!enc1!=!'$(printf '%s' "$DB_PASS" | openssl enc -aes-256-cbc -K "$key_hex" -iv "$iv_hex" -base64 -A)

# The same settings as a bootstrap file, for the programs that read only the file (030 starts with
# preventAutoConfig); SYNERGY_HOME points the programs' config folder at it.
HOME_DIR="${DORVILIA_HOME:-/tmp/dorvilia-home}"
mkdir -p "$HOME_DIR"
cat > "$HOME_DIR/dorvilia_bootstrap.conf" <<CONF
dbhostname=127.0.0.1
dbport=5432
dbname=$DB_NAME
dbusername=$DB_USER
dbpassword=$enc_pass
tls=False
CONF

cat <<ENV
export SYNERGY_HOME=$HOME_DIR
export DB_BOOTSTRAP_HOSTNAME=127.0.0.1
export DB_BOOTSTRAP_PORT=5432
export DB_BOOTSTRAP_DBNAME=$DB_NAME
export DB_BOOTSTRAP_USERNAME=$DB_USER
export DB_BOOTSTRAP_PASSWORD='$enc_pass'
export DORVILIA_TEST_DB='Host=127.0.0.1;Port=5432;Database=$DB_NAME;Username=$DB_USER;Password=$DB_PASS'
export RABBITMQ_HOSTS=127.0.0.1
export RABBITMQ_USER=$MQ_USER
export RABBITMQ_PASSWORD=$MQ_PASS
export RABBITMQ_PORT=5672
export RABBITMQ_VHOST=/
export RABBITMQ_TLS=false
ENV
log "PostgreSQL and RabbitMQ are up"
